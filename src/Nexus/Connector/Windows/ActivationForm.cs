/*
 * Dialog that collects a server address and an activation code. The caller reads Server and Code
 * after it closes and can call ShowError to display a message in the red label. Either the button
 * or the Enter key (through AcceptButton) sets DialogResult to OK, which closes the dialog when it
 * is shown modally.
 */
namespace Nexus.Connector.Windows;

/// <summary>Formulaire de saisie du code d'activation.</summary>
internal sealed class ActivationForm : Form
{
    private readonly TextBox _server;
    private readonly TextBox _code;
    private readonly Label _error;
    private readonly Button _ok;

    public ActivationForm(string? server)
    {
        _server = new TextBox { Width = 360, Text = "https://merchant-portal.example" };
        // Typed letters are converted to uppercase, so a code entered in lowercase reads the same
        // as one entered in uppercase.
        _code = new TextBox { Width = 360, CharacterCasing = CharacterCasing.Upper, Font = new Font(FontFamily.GenericMonospace, 16, FontStyle.Bold) };
        // A maximum width of 380 with height 0 makes the auto-sized label wrap long messages onto
        // new lines.
        _error = new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(380, 0) };
        _ok = new Button { Text = "Associer ce PC", AutoSize = true };
        Text = "Nexus Connector — activation";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        // A null, empty or whitespace server keeps the default address.
        if (!string.IsNullOrWhiteSpace(server)) _server.Text = server;

        // With wrapping off, every control stays in one top-down column.
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(380, 0), Text = "Dans le portail commerçant Nexus, ouvrez « Assistant d'installation » puis « Générer un code d'activation ». Saisissez ce code ci-dessous (valable 15 minutes)." });
        panel.Controls.Add(new Label { AutoSize = true, Text = "Serveur Nexus", Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_server);
        panel.Controls.Add(new Label { AutoSize = true, Text = "Code d'activation (ex. NX-7K4P-2QDM)", Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_code);
        panel.Controls.Add(_error);
        panel.Controls.Add(_ok);
        Controls.Add(panel);
        AcceptButton = _ok;
        _ok.Click += (_, _) => DialogResult = DialogResult.OK;
    }

    public string Server => _server.Text.Trim().TrimEnd('/');
    public string Code => _code.Text.Trim();
    public void ShowError(string message) => _error.Text = message;
}
