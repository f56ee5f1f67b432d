/*
 * A modal dialog that fetches the wired devices from the host, lists them, preselects the one
 * whose serial matches the saved setting, and passes the chosen device back to the host. Loading
 * starts only after the window is shown, so the list fills asynchronously while the message label
 * reads "loading". API failures are shown in that same label instead of the list. Choosing a
 * device closes the dialog with an OK result that the caller can test.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuariRel.Core.Link;

namespace QuariRel.Windows.UI;

/// <summary>Bu bilgisayara bağlı kablolu cihazın seçildiği pencere.</summary>
internal sealed class DeviceSelectForm : Form
{
    private readonly AgentHost _host;
    private readonly ListBox _list = new() { Width = 420, Height = 150, Font = Ui.Base };
    private readonly Label _message;

    public DeviceSelectForm(AgentHost host)
    {
        _host = host;
        Text = "Bu bilgisayarın cihazı";
        Font = Ui.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(460, 320);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        var hint = Ui.Label("SelneNo panelinde bu şube için tanımlı kablolu Ingenico cihazları. Bu bilgisayara bağlı olanı seçin.", muted: Ui.Muted);
        hint.MaximumSize = new Size(420, 0);
        panel.Controls.Add(hint);
        panel.Controls.Add(_list);
        _message = Ui.Label("Cihazlar yükleniyor…", muted: Ui.Muted);
        _message.MaximumSize = new Size(420, 0);
        panel.Controls.Add(_message);
        panel.Controls.Add(Ui.Buttons(Ui.Button("Seç", (_, _) => Choose(), primary: true), Ui.Button("Kapat", (_, _) => Close())));
        Controls.Add(panel);

        // Loading is tied to Shown rather than the constructor, so the window is already visible
        // with its loading text while the device request is awaited.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var devices = await _host.DevicesAsync();
            _list.Items.Clear();
            foreach (var device in devices) _list.Items.Add(new Item(device));
            // When no device carries the saved serial, FindIndex returns -1 and the list is left
            // without a selection.
            var selected = devices.FindIndex(d => d.Serial == _host.Settings.DeviceSerial);
            if (selected >= 0) _list.SelectedIndex = selected;
            _message.Text = devices.Count == 0
                ? "Panelde bu şubeye tanımlı kablolu cihaz yok. SelneNo panelinde cihazın sicil / seri numarasını ve bağlantısını ekleyin."
                : string.Empty;
        }
        catch (ApiException exception)
        {
            // A 404 status is read as the server not offering wired devices. Any other status
            // shows the exception's own message.
            _message.Text = exception.Status == 404 ? "SelneNo sunucusunda kablolu cihaz desteği henüz açık değil." : exception.Message;
        }
    }

    private void Choose()
    {
        // Without a selection the dialog stays open and only shows a prompt, so the host is never
        // handed a device.
        if (_list.SelectedItem is not Item item) { _message.Text = "Bir cihaz seçin."; return; }
        _host.SelectDevice(item.Device);
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed class Item
    {
        public Item(WiredDevice device) => Device = device;
        public WiredDevice Device { get; }
        /// <summary>
        /// The ListBox shows this text for each entry. Only a connection of exactly "usb" shows
        /// "USB"; any other value shows the IP and port after "Ağ".
        /// </summary>
        public override string ToString() => Device.Serial + "  " + Device.Name + "  —  " + (Device.Connection == "usb" ? "USB" : $"Ağ {Device.Ip}:{Device.Port}");
    }
}
