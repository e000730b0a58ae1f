using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelteRa.Agent;

internal sealed class SetupForm : Form
{
    readonly TextBox _server, _name, _code;
    readonly Label _status;
    readonly Button _install;

    public SetupForm()
    {
        Text = "Instalar B-Print Agent";
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new(560, 470); MinimumSize = new(560, 470);
        MaximizeBox = false; Font = new("Segoe UI", 10);
        BackColor = Color.White;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
        _server = new() { Text = "https://print-server.example" };
        _name = new() { Text = Environment.MachineName };
        _code = new() { CharacterCasing = CharacterCasing.Upper };
        _status = new Label { AutoSize = true, ForeColor = Color.FromArgb(91,109,105), MaximumSize = new(460,0) };
        AddField(panel, "Servidor B-Print", _server); AddField(panel, "Nombre de este agente", _name); AddField(panel, "Código de vinculación", _code);
        panel.Controls.Add(new Label { Text = "Generá un código de agente en B-Print. Dura 15 minutos y se usa una sola vez.", AutoSize = true, ForeColor = Color.FromArgb(91,109,105), MaximumSize = new(460,0), Margin = new(0,0,0,10) });
        panel.Controls.Add(_status);
        _install = new() { Text = "Instalar Agent", Height = 42, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(23,111,98), ForeColor = Color.White };
        panel.Controls.Add(_install);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(42,34,42,34), ColumnCount = 1, AutoScroll = true };
        shell.Controls.Add(new Label { Text = "B-Print Agent", Font = new("Segoe UI", 22, FontStyle.Bold), AutoSize = true, ForeColor = Color.FromArgb(18,61,56) });
        shell.Controls.Add(new Label { Text = "Imprimí en este equipo los trabajos que llegan de B-Print.", AutoSize = true, ForeColor = Color.FromArgb(91,109,105), Margin = new(0,4,0,22) }); shell.Controls.Add(panel); Controls.Add(shell); AcceptButton = _install; _install.Click += InstallClicked;
    }

    static void AddField(TableLayoutPanel panel, string label, TextBox input)
    { panel.Controls.Add(new Label { Text = label, AutoSize = true, Font = new("Segoe UI", 9, FontStyle.Bold), Margin = new(0,6,0,5) }); input.Dock = DockStyle.Top; input.Height = 34; input.Margin = new(0,0,0,12); panel.Controls.Add(input); }

    /// <summary>
    /// Async void: every failure is caught here and shown, never left to the UI thread.
    /// </summary>
    async void InstallClicked(object? sender, EventArgs args)
    {
        _install.Enabled = false; UseWaitCursor = true;
        try
        {
            if (string.IsNullOrWhiteSpace(_server.Text) || string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_code.Text)) throw new InvalidOperationException("Completá servidor, nombre y código de vinculación.");
            _status.Text = "Vinculando el agente…";
            var cfg = await Enrollment.RegisterAsync(_server.Text, _name.Text, _code.Text);
            // Saved first, so a failed service step does not lose the registration.
            cfg.Save();
            await ServiceManager.InstallOrUpdateAsync(new Progress<string>(message => _status.Text = message));
            _status.ForeColor = Color.FromArgb(23,128,110);
            _status.Text = "Agent instalado. Los trabajos se imprimirán automáticamente.";
            _install.Text = "Instalación completada"; MessageBox.Show("B-Print Agent quedó instalado. Los trabajos de las impresoras de este equipo se imprimirán automáticamente.", "B-Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exc)
        {
            _status.ForeColor = Color.FromArgb(185,62,58);
            _status.Text = exc.Message;
            MessageBox.Show(exc.Message, "No se pudo instalar B-Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _install.Enabled = true;
        }
        finally { UseWaitCursor = false; _code.Clear(); }
    }
}
