/*
 * Shows the connector's state and recent activity and lets the user change printing, catalog and
 * activation settings. A two-second timer rebuilds the status text, the last 30 orders and the
 * last 100 journal entries from the host's engine and store. Handlers read _host.Engine each time
 * they act, so after a new activation they talk to the new engine. Button actions go through
 * RunAsync, which reports exceptions in a message box, and a user close only hides the window so
 * the host can reuse the instance.
 */
using Nexus.Connector.Adapters;
using Nexus.Connector.Adapters.Discovery;
using Nexus.Connector.Engine;
using Nexus.Connector.Printing;
using Nexus.Connector.Storage;
using System.Drawing;

namespace Nexus.Connector.Windows;

/// <summary>Réglages et diagnostic.</summary>
internal sealed class MainForm : Form
{
    private readonly ConnectorHost _host;
    private readonly Label _state = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 13, FontStyle.Bold) };
    private readonly Label _details = new() { AutoSize = true, MaximumSize = new Size(760, 0) };
    private readonly ComboBox _printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    /// <summary>
    /// Index 0 is 80 mm and index 1 is 58 mm; LoadPrinters and the change handler both rely on this
    /// order.
    /// </summary>
    private readonly ComboBox _paper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly ListView _orders = new() { View = View.Details, FullRowSelect = true, Height = 180, Width = 760 };
    private readonly ListBox _journal = new() { Height = 160, Width = 760, HorizontalScrollbar = true };
    private readonly CheckBox _autostart = new() { Text = "Démarrer avec Windows", AutoSize = true };
    /// <summary>
    /// A Forms timer, so RefreshView runs on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };

    public MainForm(ConnectorHost host)
    {
        _host = host;
        Text = "Nexus Connector " + ConnectorEngine.Version;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(800, 640);
        Icon = SystemIcons.Application;

        _paper.Items.AddRange(new object[] { "80 mm", "58 mm" });
        _orders.Columns.Add("Commande", 120);
        _orders.Columns.Add("État local", 140);
        _orders.Columns.Add("Ticket", 200);

        var test = new Button { Text = "Imprimer un ticket de test", AutoSize = true };
        var ready = new Button { Text = "Commande prête", AutoSize = true };
        var deviceButton = new Button { Text = "Associer à un magasin…", AutoSize = true };
        var printersButton = new Button { Text = "Envoyer la liste des imprimantes", AutoSize = true };
        var catalogButton = new Button { Text = "Catalogue de la caisse…", AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        var syncCatalogButton = new Button { Text = "Synchroniser le catalogue", AutoSize = true };
        var discoverButton = new Button { Text = "Rechercher le catalogue automatiquement", AutoSize = true };

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, Padding = new Padding(16), WrapContents = false };
        layout.Controls.Add(_state);
        layout.Controls.Add(_details);
        layout.Controls.Add(new FlowLayoutPanel { AutoSize = true, Controls =
        {
            new Label { Text = "Imprimante des tickets :", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, _printer, _paper, test,
            printersButton
        }});
        layout.Controls.Add(new Label { Text = "Commandes récentes", AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), Margin = new Padding(0, 12, 0, 0) });
        layout.Controls.Add(_orders);
        layout.Controls.Add(new FlowLayoutPanel { AutoSize = true, Controls = { discoverButton, catalogButton, syncCatalogButton, ready, deviceButton, _autostart } });
        layout.Controls.Add(new Label { Text = "Journal", AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), Margin = new Padding(0, 12, 0, 0) });
        layout.Controls.Add(_journal);
        layout.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(760, 0),
            Text = "Nexus Connector se connecte lui-même à Nexus (aucun port ouvert). Ne désactivez jamais votre antivirus ni votre pare-feu. Fermer cette fenêtre laisse le connecteur actif près de l'horloge." });
        Controls.Add(layout);

        // Values are loaded before the change handlers are attached, so the initial selection is
        // not written back to the engine or to AutoStart.
        LoadPrinters();
        _autostart.Checked = AutoStart.IsEnabled;
        _autostart.CheckedChanged += (_, _) => AutoStart.Set(_autostart.Checked);
        // SelectedItem as string is null when no printer is selected, and that null is assigned to
        // DefaultPrinter.
        _printer.SelectedIndexChanged += (_, _) => _host.Engine.DefaultPrinter = _printer.SelectedItem as string;
        // Any index other than 1 maps to 80 mm.
        _paper.SelectedIndexChanged += (_, _) => _host.Engine.PaperWidthMm = _paper.SelectedIndex == 1 ? 58 : 80;

        test.Click += async (_, _) => await RunAsync(async () =>
        {
            var outcome = await _host.Engine.PrintTestTicketAsync(_printer.SelectedItem as string);
            MessageBox.Show(this, outcome.Kind == PrintOutcomeKind.Failed
                ? $"Échec : {outcome.ErrorCode} {outcome.ErrorMessage}"
                : "Ticket envoyé à l'imprimante. Vérifiez qu'il est bien sorti et lisible.", Text);
        });
        printersButton.Click += async (_, _) => await RunAsync(() => _host.Engine.SyncPrintersAsync());
        ready.Click += async (_, _) =>
        {
            // Acts only when exactly one row is selected; its Tag holds the order ulid set in
            // RefreshView.
            if (_orders.SelectedItems.Count != 1 || _orders.SelectedItems[0].Tag is not string ulid) return;
            await RunAsync(() => _host.Engine.MarkReadyAsync(ulid));
        };
        deviceButton.Click += (_, _) => _host.PromptActivation(this);
        discoverButton.Click += async (_, _) => await RunAsync(async () =>
        {
            // Checked before starting, so a click during a running search only shows a message.
            if (_host.Engine.DiscoveryRunning)
            {
                MessageBox.Show(this, "Une recherche est déjà en cours.", Text);
                return;
            }
            var report = await _host.Engine.RunAutoDiscoveryAsync();
            // When discovery did not configure a source itself, the message adds a note that setup
            // will be finished remotely.
            MessageBox.Show(this, report.Summary + (report.AutoConfigured
                ? ""
                : "\n\nL'équipe Nexus a reçu le rapport et terminera la configuration à distance. Vous n'avez rien à faire."), Text);
        });
        catalogButton.Click += (_, _) =>
        {
            using var dialog = new CatalogForm(_host);
            dialog.ShowDialog(this);
        };
        syncCatalogButton.Click += async (_, _) => await RunAsync(async () =>
        {
            var report = await _host.Engine.SyncCatalogFromPosAsync();
            // Three outcomes: no source configured (standalone adapter), an unchanged catalog with
            // its product count, or the counts of products and families sent.
            MessageBox.Show(this,
                _host.Engine.Adapter is StandaloneAdapter ? "Aucune source configurée : ouvrez « Catalogue de la caisse… »."
                : report.Unchanged ? $"Catalogue déjà à jour ({report.Products} produits)."
                : $"Catalogue envoyé : {report.Products} produits, {report.Categories} familles.", Text);
        });

        FormClosing += (_, e) =>
        {
            // Only a user close is cancelled and turned into Hide; other close reasons, such as
            // application exit or Windows shutdown, go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        _refresh.Tick += (_, _) => RefreshView();
        _refresh.Start();
        // The first refresh runs now instead of after two seconds.
        RefreshView();
    }

    private void LoadPrinters()
    {
        _printer.Items.Clear();
        foreach (var p in _host.Printers.ListPrinters()) _printer.Items.Add(p.Name);
        // If the engine's printer is null or not in the list, nothing is selected.
        _printer.SelectedItem = _host.Engine.DefaultPrinter;
        _paper.SelectedIndex = _host.Engine.PaperWidthMm == 58 ? 1 : 0;
    }

    private void RefreshView()
    {
        var status = _host.Engine.Status;
        // Not being activated takes precedence over the online flag; otherwise online or offline
        // picks the text and, below, the colour.
        _state.Text = !status.Activated ? "Non associé à un magasin"
            : status.Online ? "● Connecté à Nexus" : "● Hors ligne (les commandes sont conservées)";
        _state.ForeColor = !status.Activated ? Color.DimGray : status.Online ? Color.SeaGreen : Color.DarkOrange;
        // Missing values show a dash. The reasons line appears only when there is at least one
        // reason, and the error line only when there is an error. The catalog part reports a
        // running search or portal management for a standalone adapter, the origin's description
        // for an origin adapter, or the adapter code otherwise. For a non-standalone adapter it
        // adds the last sync time from pos_last_sync_at, or "jamais" when that setting is missing
        // or unparsable.
        _details.Text =
            $"Magasin : {status.StoreName ?? "—"}    État pour les clients : {status.StoreStatus?.DisplayState ?? "—"}    " +
            $"File locale : {status.LocalQueueDepth}    Dernier signal : {status.LastHeartbeat?.ToLocalTime().ToString("HH:mm:ss") ?? "—"}" +
            (status.StoreStatus is { Reasons.Count: > 0 } ? $"\nRaisons : {string.Join(", ", status.StoreStatus.Reasons)}" : "") +
            "\nCatalogue : " + (_host.Engine.Adapter is StandaloneAdapter
                ? (_host.Engine.DiscoveryRunning ? "recherche automatique en cours…" : "géré dans le portail Nexus")
                : (_host.Engine.Adapter is OriginAdapter origin
                    ? origin.Origin.Describe()
                    : $"lu dans la caisse ({_host.Engine.Adapter.Code})")
                  + $", dernière synchro {(DateTimeOffset.TryParse(_host.Store.GetSetting("pos_last_sync_at"), out var last) ? last.ToLocalTime().ToString("dd/MM HH:mm") : "jamais")}") +
            (status.LastError is { } err ? $"\nDernière erreur : {err}" : "");

        // The list is rebuilt from scratch each tick; the selected order is selected again.
        var selected = _orders.SelectedItems.Count == 1 ? _orders.SelectedItems[0].Tag as string : null;
        // BeginUpdate and EndUpdate hold redraw while the rows are replaced, so the list does not
        // flicker on each tick.
        _orders.BeginUpdate();
        _orders.Items.Clear();
        // Selection is restored by ulid, so the same order stays selected even if its row has
        // moved.
        foreach (var o in _host.Store.Recent(30))
            _orders.Items.Add(new ListViewItem(new[] { o.Number, Label(o.State), o.PrintJobUlid ?? "—" }) { Tag = o.Ulid, Selected = o.Ulid == selected });
        _orders.EndUpdate();

        _journal.BeginUpdate();
        _journal.Items.Clear();
        // Each entry is a tuple of time, level and message, shown with its time converted to local
        // time.
        foreach (var (time, level, message) in _host.Store.Journal(100))
            _journal.Items.Add($"{time.ToLocalTime():dd/MM HH:mm:ss}  [{level}]  {message}");
        _journal.EndUpdate();
    }

    /// <summary>
    /// Unknown states fall back to the enum name.
    /// </summary>
    internal static string Label(LocalOrderState state) => state switch
    {
        LocalOrderState.Pending => "Reçue (accusé en cours)",
        LocalOrderState.ToPrint => "À imprimer",
        LocalOrderState.Printing => "Impression…",
        LocalOrderState.Printed => "Envoyée à l'imprimante",
        LocalOrderState.Voided => "Ne pas préparer",
        _ => state.ToString()
    };

    /// <summary>
    /// The wait cursor is always cleared. Exceptions are shown rather than rethrown, so they never
    /// escape the async event handlers that await this method.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { UseWaitCursor = true; await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UseWaitCursor = false; }
    }
}
