/*
 * Lets the user point the connector at the POS product catalogue, check how it maps, and save it.
 * The source can be a database, a CSV export file, or nothing. Search or Browse fills in the
 * source kind and path. Analyse reads the schema on a background thread, asks CatalogMapper for a
 * suggested mapping and fills the table picker, and each change of table refills the column
 * pickers. Preview and Save both rebuild a DatabaseSource and a CatalogMapping from the current
 * controls. _tables and _suggested are set only by a successful analysis, so table and column
 * choices are empty until Analyse has run. Saving writes the settings to the host store, reloads
 * the engine's adapter from them, then awaits one catalogue sync.
 */
using Nexus.Connector.Adapters;
using Nexus.Connector.Adapters.Database;
using Nexus.Connector.Engine;
using Nexus.Connector.Printing;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Nexus.Connector.Windows;

/// <summary>
/// Catalogue: the connector reads the products and prices straight from the POS —
/// either its database (Access, SQLite, SQL Server, MySQL) or an export file (CSV) — maps the
/// columns once, and keeps re-reading it: changed prices and new products reach the
/// Nexus portal and the application automatically.
/// </summary>
internal sealed class CatalogForm : Form
{
    /// <summary>
    /// Gives access to the settings store, read when the window opens and written on save, and to
    /// the engine that runs the sync.
    /// </summary>
    private readonly ConnectorHost _host;
    private readonly RadioButton _dbMode = new() { Text = "Base de données du logiciel de caisse", AutoSize = true, Checked = true };
    private readonly RadioButton _csvMode = new() { Text = "Fichier d'export (CSV) du logiciel de caisse", AutoSize = true };
    private readonly RadioButton _noneMode = new() { Text = "Aucun : je gère mon catalogue dans le portail Nexus", AutoSize = true };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly TextBox _path = new() { Width = 520 };
    private readonly TextBox _password = new() { Width = 160, UseSystemPasswordChar = true, PlaceholderText = "mot de passe (facultatif)" };
    private readonly ListBox _candidates = new() { Width = 760, Height = 90 };
    private readonly ComboBox _table = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// Keyed by "id", "name", "price", "category", "barcode" and "active"; the constructor creates
    /// the combos, FillColumns refills their items, and CurrentMapping and ChosenColumn read the
    /// selection.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _columns = new();
    private readonly ComboBox _unit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    /// <summary>
    /// The 1 to 1440 minute range, at most one day, matches the Math.Clamp bounds used when the
    /// saved value is loaded.
    /// </summary>
    private readonly NumericUpDown _interval = new() { Minimum = 1, Maximum = 1440, Value = 15, Width = 70 };
    private readonly DataGridView _preview = new() { Width = 760, Height = 190, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(760, 0) };

    /// <summary>
    /// Empty until AnalyseAsync succeeds, so FillColumns finds no table before an analysis.
    /// </summary>
    private IReadOnlyList<TableInfo> _tables = Array.Empty<TableInfo>();
    /// <summary>
    /// Null when no product table was recognised.
    /// </summary>
    private CatalogMapping? _suggested;

    /// <summary>A POS database found on this PC, shown in the picker with its size and modification date.</summary>
    private sealed record CandidateItem(DatabaseCandidate Candidate)
    {
        /// <summary>
        /// Size is shown in whole Ko by integer division, for example 1,536,000 bytes gives 1500
        /// Ko, and a file under 1024 bytes shows 0 Ko.
        /// </summary>
        public override string ToString() => $"{Candidate.Path}   ({Candidate.SizeBytes / 1024} Ko, modifié le {Candidate.ModifiedAt:dd/MM/yyyy HH:mm})";
    }

    public CatalogForm(ConnectorHost host)
    {
        _host = host;
        Text = "Catalogue de la caisse — Nexus Connector";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(800, 760);

        _kind.Items.AddRange(new object[] { "Access (.mdb/.accdb)", "SQLite (.db)", "SQL Server", "MySQL" });
        // The order of these items is what the Kind switch relies on: 0 Access, 1 SQLite, 2 SQL
        // Server, 3 MySQL.
        _kind.SelectedIndex = 0;
        // Index 0 (dinars) gives a price factor of 100 in CurrentMapping and index 1 (centimes)
        // gives 1.
        _unit.Items.AddRange(new object[] { "Prix en dinars (ex. 800)", "Prix en centimes (ex. 80000)" });
        _unit.SelectedIndex = 0;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = "Nexus lit vos produits et vos prix directement dans votre logiciel de caisse, en LECTURE SEULE "
                 + "(rien n'est modifié dans la caisse), puis les place dans le portail et l'application Nexus. "
                 + "Les changements de prix et nouveaux produits sont repris automatiquement."
        });

        // Source: database (recommended), export file, or none
        layout.Controls.AddRange(new Control[] { _dbMode, _csvMode, _noneMode });
        var open = new FlowLayoutPanel { AutoSize = true };
        var browse = new Button { Text = "Parcourir…", AutoSize = true };
        var search = new Button { Text = "Rechercher sur ce PC", AutoSize = true };
        open.Controls.AddRange(new Control[] { _kind, browse, search, _password });
        layout.Controls.Add(open);
        layout.Controls.Add(new Label { Text = "Fichier de la base, ou chaîne de connexion (SQL Server / MySQL) :", AutoSize = true });
        layout.Controls.Add(_path);
        layout.Controls.Add(_candidates);
        browse.Click += (_, _) => Browse();
        search.Click += async (_, _) => await SearchAsync();
        _candidates.SelectedIndexChanged += (_, _) =>
        {
            if (_candidates.SelectedItem is CandidateItem item)
            {
                // Discovered candidates are file databases, so any kind other than Access selects
                // the SQLite entry.
                _kind.SelectedIndex = item.Candidate.Kind == PosDatabaseKind.Access ? 0 : 1;
                _path.Text = item.Candidate.Path;
            }
        };
        var analyze = new Button { Text = "Analyser la base", AutoSize = true };
        analyze.Click += async (_, _) => await AnalyseAsync();
        layout.Controls.Add(analyze);

        // Mapping
        var grid = new TableLayoutPanel { ColumnCount = 4, AutoSize = true };
        grid.Controls.Add(new Label { Text = "Table des produits", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        grid.Controls.Add(_table);
        // Setting _table.SelectedItem in AnalyseAsync raises this event, which is how the column
        // pickers get filled after an analysis.
        _table.SelectedIndexChanged += (_, _) => FillColumns();
        foreach (var (key, label) in new[]
        {
            ("id", "Code / référence"),
            ("name", "Désignation"),
            ("price", "Prix de vente"),
            ("category", "Famille"),
            ("barcode", "Code-barres"),
            ("active", "Actif")
        })
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _columns[key] = combo;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            grid.Controls.Add(combo);
        }
        grid.Controls.Add(new Label { Text = "Unité des prix", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        grid.Controls.Add(_unit);
        layout.Controls.Add(grid);

        var preview = new Button { Text = "Aperçu", AutoSize = true };
        // Run shows any preview error in the status label instead of letting it escape the click
        // handler.
        preview.Click += (_, _) => Run(ShowPreview);
        layout.Controls.Add(preview);
        layout.Controls.Add(_preview);

        var freshness = new FlowLayoutPanel { AutoSize = true };
        freshness.Controls.AddRange(new Control[]
        {
            new Label { Text = "Resynchroniser toutes les", AutoSize = true, Margin = new Padding(0, 6, 6, 0) },
            _interval,
            new Label { Text = "minutes", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }
        });
        layout.Controls.Add(freshness);

        var save = new Button { Text = "Enregistrer et envoyer le catalogue à Nexus", AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        save.Click += async (_, _) => await SaveAsync();
        layout.Controls.Add(save);
        layout.Controls.Add(_status);
        Controls.Add(layout);

        // Assigning an out-of-range Value to a NumericUpDown throws, hence the clamp; "5000"
        // becomes 1440, and a missing or non-numeric setting gives 15.
        _interval.Value = int.TryParse(_host.Store.GetSetting("catalog_sync_minutes"), out var savedMinutes)
            ? Math.Clamp(savedMinutes, 1, 1440) : 15;
        // Database mode stays checked when pos_source is neither "csv" nor "standalone", because
        // both assignments are then false.
        _csvMode.Checked = _host.Store.GetSetting("pos_source") == "csv";
        _noneMode.Checked = _host.Store.GetSetting("pos_source") == "standalone";
        // The path box is restored only from the CSV path setting.
        _path.Text = _host.Store.GetSetting("pos_csv_path") ?? "";
        // Hooked last so that the initial SelectedIndex of 0 and the restored path are not
        // overwritten; afterwards Access and SQLite keep the current text, while SQL Server and
        // MySQL replace it with a connection-string template.
        _kind.SelectedIndexChanged += (_, _) => _path.Text = Template();
    }

    /// <summary>
    /// Any index other than 0, 1 or 2, including -1, falls through to MySql.
    /// </summary>
    private PosDatabaseKind Kind => _kind.SelectedIndex switch
    {
        0 => PosDatabaseKind.Access,
        1 => PosDatabaseKind.SqliteFile,
        2 => PosDatabaseKind.SqlServer,
        _ => PosDatabaseKind.MySql
    };

    /// <summary>
    /// For SQL Server the server part comes from LocalSqlInstance, for example
    /// "Server=.\SQLEXPRESS;Database=NOM_DE_LA_BASE;…".
    /// </summary>
    private string Template() => Kind switch
    {
        PosDatabaseKind.SqlServer => "Server=" + LocalSqlInstance() + ";Database=NOM_DE_LA_BASE;Integrated Security=True;TrustServerCertificate=True;ApplicationIntent=ReadOnly",
        PosDatabaseKind.MySql => "Server=127.0.0.1;Port=3306;Database=NOM_DE_LA_BASE;User ID=lecture;Password=;",
        _ => _path.Text
    };

    // Name of the SQL Server instance installed on this PC.
    private static string LocalSqlInstance()
    {
        // Reads the value names under the registry key that lists installed instances and uses the
        // first one.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        var instance = key?.GetValueNames().FirstOrDefault();
        // "MSSQLSERVER" maps to "." for the default instance and "SALES" maps to ".\SALES"; with
        // no key or no value names, FirstOrDefault gives null and ".\SQLEXPRESS" is used.
        return instance is null ? @".\SQLEXPRESS" : instance == "MSSQLSERVER" ? "." : @".\" + instance;
    }

    /// <summary>
    /// File kinds use the trimmed path, and an empty Access password becomes null; the server kinds
    /// take the trimmed text as a connection string.
    /// </summary>
    private DatabaseSource Source() => Kind switch
    {
        PosDatabaseKind.SqliteFile => DatabaseSource.SqliteFile(_path.Text.Trim()),
        PosDatabaseKind.Access => DatabaseSource.AccessFile(_path.Text.Trim(), string.IsNullOrEmpty(_password.Text) ? null : _password.Text),
        _ => new DatabaseSource(Kind, _path.Text.Trim())
    };

    private void Browse()
    {
        using var dialog = new OpenFileDialog { Filter = "Bases et exports|*.mdb;*.accdb;*.db;*.sqlite;*.sqlite3;*.s3db;*.csv|Tous les fichiers|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _path.Text = dialog.FileName;
        // Lower-casing makes ".MDB" and ".Csv" match; every other extension, including files
        // picked under "Tous les fichiers", is treated as SQLite.
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        if (extension == ".csv") _csvMode.Checked = true;
        else
        {
            _dbMode.Checked = true;
            _kind.SelectedIndex = extension is ".mdb" or ".accdb" ? 0 : 1;
        }
    }

    /// <summary>Scan this PC for POS databases and offer the likely candidates.</summary>
    private async Task SearchAsync()
    {
        _status.Text = "Recherche des bases de données sur ce PC… (cela peut prendre une minute)";
        // The scan runs on a thread-pool thread so the window stays responsive; the await returns
        // to the UI thread before the list and label are touched.
        var found = await Task.Run(() => DatabaseDiscovery.Find(DatabaseDiscovery.DefaultWindowsRoots(), 5, 200));
        _candidates.Items.Clear();
        foreach (var candidate in found) _candidates.Items.Add(new CandidateItem(candidate));
        _status.Text = found.Count == 0
            ? "Aucune base trouvée automatiquement. Utilisez « Parcourir… » ou un export CSV de votre caisse."
            : $"{found.Count} base(s) trouvée(s), de la plus récemment modifiée à la plus ancienne. Sélectionnez celle de la caisse puis « Analyser ».";
    }

    private async Task AnalyseAsync()
    {
        _status.Text = "Analyse de la base…";
        try
        {
            var source = Source();
            // Inspection also runs off the UI thread; Source() is read first, on the UI thread,
            // because it reads controls.
            _tables = await Task.Run(() => SchemaInspector.Inspect(source, 400));
            _suggested = CatalogMapper.Suggest(_tables);
            _table.Items.Clear();
            // Ordering descending on the boolean puts the suggested table first and the rest
            // alphabetically.
            foreach (var table in _tables.OrderByDescending(t => t.Name == _suggested?.ProductTable).ThenBy(t => t.Name))
                _table.Items.Add(table.Name);
            // With no suggestion the first table is chosen; with no tables the selection is null
            // and FillColumns finds no table and returns.
            _table.SelectedItem = _suggested?.ProductTable ?? (_table.Items.Count > 0 ? _table.Items[0] : null);
            _status.Text = _suggested is null
                ? $"{_tables.Count} table(s) lue(s), mais aucune table de produits reconnue : choisissez la table et les colonnes manuellement."
                : $"Table des produits détectée : {_suggested.ProductTable} (confiance {_suggested.Confidence} %). Vérifiez les colonnes, puis « Aperçu ».";
            // ShowPreview returns at once when no table is selected, and any error it throws lands
            // in the catch below and is reported as a failure to open the database.
            ShowPreview();
        }
        catch (Exception ex)
        {
            // The extra hint is added only for Access sources.
            _status.Text = "Impossible d'ouvrir la base : " + ex.Message
                + (Kind == PosDatabaseKind.Access ? "\nPour Access, le « Microsoft Access Database Engine » (gratuit, Microsoft) doit être installé." : "");
        }
    }

    private void FillColumns()
    {
        var table = _tables.FirstOrDefault(t => t.Name == _table.SelectedItem as string);
        if (table is null) return;
        // Suggested column names are preselected only when the chosen table is the suggested one.
        var isSuggested = _suggested?.ProductTable == table.Name;
        foreach (var (key, combo) in _columns)
        {
            combo.Items.Clear();
            // Optional fields get "(aucune)" as their first item, so without a suggestion they
            // default to no column while required fields default to the table's first column.
            if (key is "category" or "barcode" or "active") combo.Items.Add("(aucune)");
            foreach (var column in table.Columns) combo.Items.Add(column.Name);
            string? pre = isSuggested ? key switch
            {
                "id" => _suggested!.IdColumn, "name" => _suggested!.NameColumn, "price" => _suggested!.PriceColumn,
                "category" => _suggested!.CategoryColumn, "barcode" => _suggested!.BarcodeColumn, _ => _suggested!.ActiveColumn
            } : null;
            // A null suggestion for an optional field, for example no barcode column, falls back
            // to the first item, "(aucune)".
            combo.SelectedItem = pre ?? (combo.Items.Count > 0 ? combo.Items[0] : null);
        }
    }

    private CatalogMapping CurrentMapping()
    {
        // Mirrors the check in FillColumns, against the table selected now.
        var isSuggested = _suggested?.ProductTable == _table.SelectedItem as string;
        var categoryColumn = ChosenColumn("category");
        return new CatalogMapping
        {
            ProductTable = (string)_table.SelectedItem!,
            IdColumn = (string)_columns["id"].SelectedItem!,
            NameColumn = (string)_columns["name"].SelectedItem!,
            PriceColumn = (string)_columns["price"].SelectedItem!,
            CategoryColumn = categoryColumn,
            // The family may live in a second table, linked by a foreign key.
            CategoryTable = isSuggested && categoryColumn == _suggested?.CategoryColumn ? _suggested?.CategoryTable : null,
            CategoryTableIdColumn = isSuggested && categoryColumn == _suggested?.CategoryColumn ? _suggested?.CategoryTableIdColumn : null,
            CategoryTableNameColumn = isSuggested && categoryColumn == _suggested?.CategoryColumn ? _suggested?.CategoryTableNameColumn : null,
            BarcodeColumn = ChosenColumn("barcode"),
            ActiveColumn = ChosenColumn("active"),
            PriceToCentsFactor = _unit.SelectedIndex == 1 ? 1 : 100,
            Confidence = _suggested?.Confidence ?? 0
        };
    }

    private void ShowPreview()
    {
        if (_table.SelectedItem is null) return;
        // Reads up to 25 rows using the current, unsaved choices, so the user can check the
        // mapping before saving.
        var rows = new DatabaseAdapter(Source(), CurrentMapping()).Preview(25);
        _preview.DataSource = rows.Select(r => new
        {
            Code = r.ExternalId,
            Désignation = r.Name,
            Famille = r.CategoryName,
            PrixDinar = EscPosTicketBuilder.Money(r.PriceCents),
            Actif = r.Active ? "oui" : "non"
        }).ToList();
    }

    private async Task SaveAsync()
    {
        try
        {
            // Written before the source, so the interval stays saved even if a later step throws.
            _host.Store.SetSetting("catalog_sync_minutes", ((int)_interval.Value).ToString());
            if (_noneMode.Checked) PosSourceSettings.SaveStandalone(_host.Store);
            else if (_csvMode.Checked) PosSourceSettings.SaveCsv(_host.Store, _path.Text.Trim());
            else PosSourceSettings.SaveDatabase(_host.Store, Source(), CurrentMapping());
            // The engine gets the adapter loaded back from the store, so it uses exactly what was
            // just saved.
            _host.Engine.Adapter = PosSourceSettings.Load(_host.Store);
            // The standalone choice saves and stops without syncing.
            if (_noneMode.Checked) { _status.Text = "Enregistré : le catalogue est géré dans le portail Nexus."; return; }
            _status.Text = "Envoi du catalogue à Nexus…";
            // Passing CancellationToken.None means the sync cannot be cancelled from this window.
            var report = await _host.Engine.SyncCatalogFromPosAsync(CancellationToken.None);
            // When the sync reports no change, only the product count is shown.
            _status.Text = report.Unchanged
                ? $"Catalogue déjà à jour ({report.Products} produits)."
                : $"Catalogue envoyé : {report.Products} produit(s), {report.Categories} famille(s). "
                  + $"Ils sont visibles dans le portail et l'application Nexus. Resynchronisation "
                  + $"automatique toutes les {_interval.Value} min.";
        }
        catch (Exception ex)
        {
            // Settings written before the failing step stay in the store.
            _status.Text = "Échec : " + ex.Message;
        }
    }

    private void Run(Action action)
    {
        // Only for synchronous actions; the async handlers catch their own errors.
        try { action(); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private string? ChosenColumn(string key)
    {
        var chosen = _columns[key].SelectedItem as string;
        // Both a missing selection and the "(aucune)" entry mean no column, returned as null.
        return chosen is null or "(aucune)" ? null : chosen;
    }
}
