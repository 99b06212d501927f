using Valledor.Connect.Core;

namespace Valledor.Connect;

/// <summary>
/// Edits a copy of the configuration. OK validates it and keeps the dialog open with the message
/// when it is refused; the edited copy is then in Configuration.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly TextBox host = new() { Width = 300 };
    private readonly NumericUpDown port = Port();
    private readonly TextBox keyFile = new() { Width = 300 };
    private readonly CheckBox pilot = new() { Text = "Локальный пилот (без TLS, только в доверенной сети)", AutoSize = true };
    private readonly NumericUpDown pilotTlsPort = Port();
    private readonly NumericUpDown pilotHttpPort = Port();

    internal SettingsForm(ClientConfiguration configuration)
    {
        Configuration = configuration;
        Text = "VALLEDOR — Настройки";
        Font = new Font("Segoe UI", 10F);
        ForeColor = Theme.Ink;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        host.Text = configuration.ServerHost;
        port.Value = InRange(port, configuration.ServerPort);
        keyFile.Text = configuration.TokenFile;
        pilot.Checked = configuration.IsPilot;
        pilotTlsPort.Value = InRange(pilotTlsPort, configuration.PilotTlsPort);
        pilotHttpPort.Value = InRange(pilotHttpPort, configuration.PilotHttpPort);

        var browse = Theme.Button("Обзор…");
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Файл ключа доступа VALLEDOR", FileName = keyFile.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) keyFile.Text = dialog.FileName;
        };
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        keyRow.Controls.Add(keyFile);
        keyRow.Controls.Add(browse);

        var ok = Theme.Button("Сохранить", true);
        var cancel = Theme.Button("Отмена");
        cancel.DialogResult = DialogResult.Cancel;
        ok.Click += (_, _) => Accept();
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(20) };
        foreach (var (label, field) in new (string, Control)[]
        {
            ("Адрес сервера", host), ("Порт сервера", port), ("Файл ключа", keyRow), ("", pilot),
            ("Порт пилота для 443", pilotTlsPort), ("Порт пилота для 80", pilotHttpPort), ("", buttons)
        })
        {
            var caption = Theme.Label(label);
            caption.Anchor = AnchorStyles.Left;
            table.Controls.Add(caption);
            table.Controls.Add(field);
        }
        Controls.Add(table);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    internal ClientConfiguration Configuration { get; private set; }

    private static NumericUpDown Port() => new() { Minimum = 1, Maximum = 65535, Width = 100 };

    /// <summary>A hand-edited file may hold a port outside the field's range, which the field would refuse.</summary>
    private static decimal InRange(NumericUpDown field, int value) => Math.Min(Math.Max(value, field.Minimum), field.Maximum);

    private void Accept()
    {
        var edited = Configuration with
        {
            ServerHost = host.Text.Trim(),
            ServerPort = (int)port.Value,
            TokenFile = keyFile.Text.Trim(),
            IsPilot = pilot.Checked,
            PilotTlsPort = (int)pilotTlsPort.Value,
            PilotHttpPort = (int)pilotHttpPort.Value
        };
        try { edited.Validate(); }
        catch (InvalidDataException error)
        {
            MessageBox.Show(this, error.Message, "VALLEDOR — Настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Configuration = edited;
        DialogResult = DialogResult.OK;
    }
}
