/*
 * Starts the tray agent as a single instance. A named mutex and a one-byte lock on a file in the
 * data directory both check for another running copy; if either finds one, a message is shown and
 * the program exits. Otherwise settings are loaded and an AgentHost is built. Error logging and
 * autostart are set up, the host is started, and the tray form runs until the message loop ends,
 * after which the host is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QuariRel.Core.Config;
using QuariRel.Windows;
using QuariRel.Windows.UI;

namespace QuariRel;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new Mutex(true, @"Global\QuariRel", out bool ilkKopya);
        // Mono'da adlı mutex başka süreçten görünmez; veri klasöründeki dosya kilidi görünür.
        using var kilit = new FileStream(Path.Combine(AgentSettings.DataDirectory, "calisiyor.kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // The stream opens with shared access, so the open succeeds even when another process has
        // the file; the byte lock, held while this stream lives, is what finds that process.
        try { kilit.Lock(0, 1); } catch (IOException) { ilkKopya = false; }
        try
        {
            if (!ilkKopya)
            {
                MessageBox.Show(
                    "QuariRel zaten çalışıyor (saatin yanındaki simge).",
                    "QuariRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var settings = AgentSettings.Load();
            using var host = new AgentHost(settings);

            // Both handlers write exceptions from the UI thread and any thread to the host's log.
            Application.ThreadException += (_, e) => host.Log.Write("Arayüz hatası: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                host.Log.Write("Beklenmeyen hata: " + e.ExceptionObject);

            // Otomatik başlatma kapalıysa aç
            try { if (!AutoStart.IsEnabled()) AutoStart.Enable(Application.ExecutablePath); }
            catch (Exception ex) { host.Log.Write("Otomatik başlatma ayarlanamadı: " + ex.Message); }

            host.Start();
            // The --tepsi flag matches in any letter case and is passed to TrayApp.
            bool tepsiden = args.Any(a => string.Equals(a, "--tepsi", StringComparison.OrdinalIgnoreCase));
            Application.Run(new TrayApp(host, tepsiden));
        }
        finally { GC.KeepAlive(mutex); }
    }
}
