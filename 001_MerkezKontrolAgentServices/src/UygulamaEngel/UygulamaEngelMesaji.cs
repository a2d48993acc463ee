/*
 * Shows the blocked-application notice in its own process: it hides and detaches the console,
 * rebuilds the argument line, takes the blocked path, name and custom message from
 * UygulamaEngelServisi, and runs UygulamaEngelForm. If the form cannot run, a plain MessageBox
 * shows the same information instead.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows.Forms;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.UygulamaEngel;

/// UI thread'inde çalışacak açık mesaj penceresi.
public static class UygulamaEngelMesaji
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);

    public static void Goster(string[] args)
    {
        try
        {
            // Konsol penceresini gizle ve konsoldan ayrıl.
            var consoleWnd = GetConsoleWindow();
            // Command 0 hides the console window before FreeConsole detaches the process from it.
            if (consoleWnd != 0) ShowWindow(consoleWnd, 0);
            FreeConsole();
        }
        catch { }

        // Argümanları yeniden birleştir; --uygulama-kapatildi, --uygulama-engellendi olarak okunur.
        var ham = string.Join(" ", args.Select(a => a.Equals("--uygulama-kapatildi", StringComparison.OrdinalIgnoreCase)
            ? "--uygulama-engellendi"
            : (a.Contains(' ') ? "\"" + a + "\"" : a)));
        // Both helpers parse the rejoined string. Arguments containing spaces are re-quoted, so
        // ["--uygulama-kapatildi", "C:\Program Files\a.exe"] becomes --uygulama-engellendi
        // "C:\Program Files\a.exe".
        string engellenenYol = UygulamaEngelServisi.EngellenenYol(ham);
        string engellenenIsim = UygulamaEngelServisi.EngellenenProgram(ham);
        // Empty when there is no cache; the fallback then shows a default contact line.
        string metin = UygulamaEngelServisi.OnbellektenOku()?.Mesaj ?? "";

        try
        {
            // Each setting has its own try, so a failure in one still lets the form open; the DPI
            // mode is set before any window exists.
            try { Application.EnableVisualStyles(); } catch { }
            try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); } catch { }
            using var f = new UygulamaEngelForm(engellenenYol, engellenenIsim, metin);
            Application.Run(f);
        }
        catch
        {
            // En basit fallback — her zaman çalışır.
            var govde = engellenenIsim + " bu bilgisayarda kurum tarafından engellenmiştir." +
                        (string.IsNullOrWhiteSpace(metin) ? "\n\nBilgi için bilgi işlem birimine başvurun."
                                                          : "\n\n" + metin.Trim());
            // DefaultDesktopOnly shows the box on the active desktop even though this process has
            // no window of its own.
            MessageBox.Show(govde, "Talvirio", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
