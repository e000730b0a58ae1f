namespace WelteRa.Bridge;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;

internal static class Program
{
    public const string ServiceName = "B-Print Bridge";

    [STAThread]
    public static async Task<int> Main(string[] args)
    {
        // Without arguments and outside the service manager, the setup window opens.
        if (args.Length == 0 && !WindowsServiceHelpers.IsWindowsService())
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new SetupForm());
            return 0;
        }

        // Exit code 2: not linked yet.
        if (!File.Exists(BridgePaths.ConfigPath))
            return 2;

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);
        builder.Services.AddSingleton(BridgeConfiguration.Load());
        builder.Services.AddSingleton<BridgeApiClient>();
        builder.Services.AddSingleton<QueueManager>();
        builder.Services.AddHostedService<BridgeWorker>();
        await builder.Build().RunAsync();
        return 0;
    }
}
