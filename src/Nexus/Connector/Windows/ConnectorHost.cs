/*
 * Keeps the connector running from the notification area. It opens the DPAPI-protected local
 * store, builds a ConnectorEngine for the saved server and starts a background loop that runs a
 * cycle on whichever engine Engine holds at that moment. Activation builds a candidate engine and
 * swaps it into Engine only after ActivateAsync succeeds, so the loop uses the new engine from its
 * next cycle. Quit is the only place that cancels the loop, and it waits for the loop to end
 * before disposing the store.
 */
using System.Net.Http;
using Nexus.Connector.Adapters;
using Nexus.Connector.Api;
using Nexus.Connector.Engine;
using Nexus.Connector.Storage;

namespace Nexus.Connector.Windows;

/// <summary>
/// Hôte de la zone de notification : fermer une fenêtre ne ferme rien ; Quitter est une action
/// délibérée, confirmée par l'utilisateur.
/// </summary>
internal sealed class ConnectorHost : ApplicationContext
{
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Created on first use and then kept, since MainForm hides itself instead of closing when the
    /// user closes it.
    /// </summary>
    private MainForm? _main;
    private OrderBoardForm? _board;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    public LocalStore Store { get; }
    public WindowsPrinterService Printers { get; }
    public ConnectorEngine Engine { get; private set; }

    public ConnectorHost(bool minimized)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nexus", "Connector");
        Store = new LocalStore(Path.Combine(dir, "connector.db"), new DpapiProtector());
        Printers = new WindowsPrinterService();
        // The store must exist first because BuildEngine reads the POS source settings from it; a
        // built-in default address is used when no server has been saved.
        Engine = BuildEngine(Store.GetSetting("server") ?? "https://shop-orders.example");

        var menu = new ContextMenuStrip();
        menu.Items.Add("Commandes", null, (_, _) => ShowBoard());
        menu.Items.Add("Réglages et diagnostic", null, (_, _) => ShowSettings());
        menu.Items.Add("Imprimer un ticket de test", null, async (_, _) => await Engine.PrintTestTicketAsync(null));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter (les commandes ne seront plus reçues)", null, (_, _) => Quit());

        _tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Nexus Connector",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowBoard();

        // An unactivated PC goes straight to the activation dialog, which opens the board itself
        // on success; an activated one shows the board unless it was started minimized.
        if (!Engine.IsActivated) PromptActivation(null);
        else if (!minimized) ShowBoard();

        EnsureBoard();
        // Started last, after activation may already have replaced Engine, so the first cycle runs
        // on the final engine.
        _loop = Task.Run(() => LoopAsync(_stop.Token));
    }

    /// <summary>Demande le serveur et le code d'association, puis associe ce PC au magasin.</summary>
    public void PromptActivation(IWin32Window? owner)
    {
        using var dialog = new ActivationForm(Store.GetSetting("server"));
        // The dialog is shown again after each failure, with the error, until the user cancels or
        // activation succeeds.
        while (dialog.ShowDialog(owner) == DialogResult.OK)
        {
            try
            {
                // BuildEngine throws on an address that is not a valid URI, which lands in the
                // catch below before the setting is saved.
                var candidate = BuildEngine(dialog.Server);
                // The server is saved once it is a valid address, before activation is tried, so a
                // failed attempt still pre-fills it next time.
                Store.SetSetting("server", dialog.Server);
                var code = dialog.Code;
                // ActivateAsync runs on the thread pool while the UI thread blocks on it, so its
                // continuations never wait for the blocked UI thread.
                var response = Task.Run(() => candidate.ActivateAsync(code)).GetAwaiter().GetResult();
                // Engine is replaced only after activation succeeds; on failure the previous
                // engine keeps serving the loop.
                Engine = candidate;
                AutoStart.Set(true);
                _tray.ShowBalloonTip(5000, "Nexus Connector",
                    $"PC associé à « {response.Installation.Store.Name} ». Les commandes seront imprimées automatiquement.", ToolTipIcon.Info);
                ShowBoard();
                return;
            }
            catch (Exception ex)
            {
                Store.Log("error", $"Association impossible : {ex.Message}");
                dialog.ShowError(ex.Message);
            }
        }
    }

    /// <summary>
    /// Dossier du bureau où déposer l'export de la liste des articles de la caisse ;
    /// <c>null</c> s'il ne peut pas être créé.
    /// </summary>
    private static string? EnsureImportFolder()
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nexus-Import");
            Directory.CreateDirectory(folder);
            var readme = Path.Combine(folder, "LISEZ-MOI.txt");
            // The readme is written only when missing, so an existing file is left untouched.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "Déposez dans ce dossier l'export Excel (.xlsx) ou CSV de la liste des articles de votre caisse.\r\n" +
                    "Nexus Connector le lit automatiquement en moins d'une minute et envoie les articles et les prix à Nexus.\r\n" +
                    "Si le fichier n'est pas reconnu, l'équipe Nexus est prévenue et termine l'import à distance.\r\n" +
                    "Pour mettre à jour les prix : déposez simplement un nouvel export.\r\n");
            }
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private ConnectorEngine BuildEngine(string server)
    {
        // Trailing slashes are trimmed and exactly one is added, so relative API paths resolve
        // under the server's path: a path ending in /api, with or without slashes, becomes
        // .../api/.
        var http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/") };
        var api = new NexusApiClient(http);
        var engine = new ConnectorEngine(api, Store, Printers, PosSourceSettings.Load(Store))
        {
            Probe = new WindowsSystemProbe(),
            ImportFolder = EnsureImportFolder()
        };
        // _tray is still null when BuildEngine runs from the constructor, hence the
        // null-conditional; alerts raised before the icon exists show nothing.
        engine.Alert += m => _tray?.ShowBalloonTip(10000, "Nexus Connector", m, ToolTipIcon.Warning);
        return engine;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failing cycle is logged and the loop carries on; the three-second pause sits
            // between cycles, and its cancellation by Quit ends the loop.
            try { await Engine.RunCycleAsync(ct); }
            catch (Exception ex) { Store.Log("error", $"Erreur inattendue : {ex.Message}"); }
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void ShowBoard()
    {
        EnsureBoard();
        _board!.Attach();
        _board.Show();
        _board.WindowState = _board.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : _board.WindowState;
        _board.Activate();
    }

    public void ShowSettings()
    {
        _main ??= new MainForm(this);
        _main.Show();
        _main.WindowState = FormWindowState.Normal;
        _main.Activate();
    }

    public void Notify(string message) => _tray.ShowBalloonTip(6000, "Nexus Connector", message, ToolTipIcon.Info);

    private void EnsureBoard()
    {
        if (_board is not null && !_board.IsDisposed) return;
        _board = new OrderBoardForm(this);
        // Reading Handle creates the native window without showing the form.
        _ = _board.Handle;
    }

    private void Quit()
    {
        var answer = MessageBox.Show("Quitter Nexus Connector ? Les nouvelles commandes ne seront plus imprimées sur ce PC.",
            "Nexus Connector", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;
        // Stops the loop and waits for a running cycle to end before the store is disposed.
        _stop.Cancel();
        _tray.Visible = false;
        _loop.Wait();
        Store.Dispose();
        ExitThread();
    }
}
