/*
 * Shows a Windows Forms dialog that collects a print-server address, a name for this machine, a
 * location and a link code, then enrolls the machine and installs the bridge service. Clicking the
 * install button validates the fields and calls Enrollment.RegisterAsync. It saves the returned
 * configuration, then runs ServiceManager.InstallOrUpdateAsync, which writes its progress into the
 * status label. A failure turns the status red and re-enables the button, and the code box is
 * cleared whatever the outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelteRa.Bridge;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// InstallClicked reads these four inputs; only _location may be left blank.
    /// </summary>
    readonly TextBox _server, _name, _location, _code;
    readonly Label _status;
    readonly Button _install;

    public SetupForm()
    {
        Text = "Instalar B-Print Bridge";
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new(560, 540); MinimumSize = new(560, 540);
        MaximizeBox = false; Font = new("Segoe UI", 10);
        BackColor = Color.White;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
        _server = new() { Text = "https://print-server.example" };
        // The default name prefixes the machine name, so a machine called PC01 gets SERVER-PC01.
        _name = new() { Text = $"SERVER-{Environment.MachineName}" };
        _location = new();
        _code = new() { CharacterCasing = CharacterCasing.Upper };
        _status = new Label { AutoSize = true, ForeColor = Color.FromArgb(91,109,105), MaximumSize = new(460,0) };
        AddField(panel, "Servidor B-Print", _server); AddField(panel, "Nombre de este servidor", _name); AddField(panel, "Ubicación", _location); AddField(panel, "Código de vinculación", _code);
        panel.Controls.Add(new Label { Text = "Generalo en B-Print → Servidores → Vincular Bridge. Dura 15 minutos y se usa una sola vez.", AutoSize = true, ForeColor = Color.FromArgb(91,109,105), MaximumSize = new(460,0), Margin = new(0,0,0,10) });
        panel.Controls.Add(_status);
        _install = new() { Text = "Instalar Bridge", Height = 42, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(23,111,98), ForeColor = Color.White };
        panel.Controls.Add(_install);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(42,34,42,34), ColumnCount = 1, AutoScroll = true };
        shell.Controls.Add(new Label { Text = "B-Print Bridge", Font = new("Segoe UI", 22, FontStyle.Bold), AutoSize = true, ForeColor = Color.FromArgb(18,61,56) });
        // Setting AcceptButton lets Enter start the install, and the click handler is attached
        // only after every control exists.
        shell.Controls.Add(new Label { Text = "Instalá todas las impresoras remotas en este servidor.", AutoSize = true, ForeColor = Color.FromArgb(91,109,105), Margin = new(0,4,0,22) }); shell.Controls.Add(panel); Controls.Add(shell); AcceptButton = _install; _install.Click += InstallClicked;
    }

    /// <summary>
    /// Each call adds a bold label and then its input, so the order of AddField calls sets the
    /// order of fields down the single column.
    /// </summary>
    static void AddField(TableLayoutPanel panel, string label, TextBox input)
    { panel.Controls.Add(new Label { Text = label, AutoSize = true, Font = new("Segoe UI", 9, FontStyle.Bold), Margin = new(0,6,0,5) }); input.Dock = DockStyle.Top; input.Height = 34; input.Margin = new(0,0,0,12); panel.Controls.Add(input); }

    /// <summary>
    /// As an event handler this must be async void, so every exception is caught inside rather than
    /// escaping to the message loop.
    /// </summary>
    async void InstallClicked(object? sender, EventArgs args)
    {
        // Disabling the button stops a second enrollment from starting while the awaits are
        // pending.
        _install.Enabled = false; UseWaitCursor = true;
        try
        {
            if (string.IsNullOrWhiteSpace(_server.Text) || string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_code.Text)) throw new InvalidOperationException("Completá servidor, nombre y código de vinculación.");
            _status.Text = "Vinculando el servidor…";
            var cfg = await Enrollment.RegisterAsync(_server.Text, _name.Text, _location.Text, _code.Text);
            // The configuration is saved before the service install starts, so a failed install
            // still leaves it saved.
            cfg.Save();
            // A Progress<string> created on the UI thread posts each message back to that thread
            // before the label is set.
            await ServiceManager.InstallOrUpdateAsync(new Progress<string>(message => _status.Text = message));
            _status.ForeColor = Color.FromArgb(23,128,110);
            _status.Text = "Bridge instalado. Las colas se crearán automáticamente.";
            _install.Text = "Instalación completada"; MessageBox.Show("B-Print Bridge quedó instalado. Las impresoras asignadas a este servidor aparecerán automáticamente en Windows.", "B-Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exc)
        {
            _status.ForeColor = Color.FromArgb(185,62,58);
            _status.Text = exc.Message;
            MessageBox.Show(exc.Message, "No se pudo instalar B-Print Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The button is re-enabled only on failure; after success it stays disabled.
            _install.Enabled = true;
        }
        finally { UseWaitCursor = false; _code.Clear(); }
    }
}
