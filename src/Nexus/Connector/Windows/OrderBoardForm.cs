/*
 * Shows the store's recent orders in a list and lets the user mark the selected one ready through
 * the host's current engine. The engine's OrderChanged events are posted to the UI thread, where a
 * pending order raises a notification and the list is rebuilt. Attach must run again whenever the
 * host swaps its engine. A user close only hides the form.
 */
using Nexus.Connector.Api;
using Nexus.Connector.Engine;
using Nexus.Connector.Storage;

namespace Nexus.Connector.Windows;

/// <summary>« Commandes » : les commandes récentes du magasin, et « Commande prête ».</summary>
internal sealed class OrderBoardForm : Form
{
    private readonly ConnectorHost _host;
    private readonly ListView _orders = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
    private ConnectorEngine? _engine;

    public OrderBoardForm(ConnectorHost host)
    {
        _host = host;
        Text = "Commandes — Nexus Connector";
        Icon = SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 420);
        _orders.Columns.Add("Commande", 120);
        _orders.Columns.Add("État", 220);
        _orders.Columns.Add("Heure", 120);

        var ready = new Button { Text = "Commande prête", AutoSize = true };
        var settings = new Button { Text = "Réglages et diagnostic", AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { ready, settings });
        Controls.Add(_orders);
        Controls.Add(buttons);

        ready.Click += async (_, _) =>
        {
            // Tag holds the order's ulid, and MultiSelect is off, so nothing happens unless one
            // row is selected.
            if (_orders.SelectedItems.Count != 1 || _orders.SelectedItems[0].Tag is not string ulid) return;
            // A failure appears as a warning box rather than leaving the async handler.
            try { await _host.Engine.MarkReadyAsync(ulid); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        settings.Click += (_, _) => _host.ShowSettings();
        // Closing only hides: the board lives as long as the tray host.
        FormClosing += (_, e) =>
        {
            // Closes for any other reason, such as application exit, go ahead.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
        // Listens from its creation, before the loop starts, so a new order shows its balloon even when started minimized.
        Attach();
    }

    /// <summary>Follows the host's current engine, which an activation may have replaced.</summary>
    public void Attach()
    {
        // With the same engine, subscribing again would add the handler twice, so this only
        // refreshes.
        if (_engine == _host.Engine) { RefreshOrders(); return; }
        // Unsubscribing from a replaced engine stops its events from reaching this form.
        if (_engine is not null) _engine.OrderChanged -= OnOrderChanged;
        _engine = _host.Engine;
        _engine.OrderChanged += OnOrderChanged;
        RefreshOrders();
    }

    /// <summary>Raised on the engine's loop thread.</summary>
    private void OnOrderChanged(NexusOrder order, LocalOrderState state)
    {
        if (IsDisposed) return;
        // BeginInvoke posts the work to the UI thread without blocking the engine loop.
        BeginInvoke(new Action(() =>
        {
            // Only Pending raises a notification; other states just refresh the list.
            if (state == LocalOrderState.Pending) _host.Notify($"Nouvelle commande {order.Number}.");
            RefreshOrders();
        }));
    }

    private void RefreshOrders()
    {
        // The list is rebuilt, so the selection is kept by ulid; an order outside the 50 most
        // recent loses it.
        var selected = _orders.SelectedItems.Count == 1 ? _orders.SelectedItems[0].Tag as string : null;
        _orders.BeginUpdate();
        _orders.Items.Clear();
        foreach (var o in _host.Store.Recent(50))
            _orders.Items.Add(new ListViewItem(new[] { o.Number, MainForm.Label(o.State), o.ReceivedAt.ToLocalTime().ToString("HH:mm") })
                { Tag = o.Ulid, Selected = o.Ulid == selected });
        _orders.EndUpdate();
    }
}
