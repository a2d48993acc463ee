/*
 * Removes notification-area icons left behind by earlier runs whose owner has gone. Kaydet records
 * each shown icon's window handle, icon id and process id as one "handle|id|pid" line in a
 * per-session file next to the executable, and keeps only the newest EnFazlaGirdi lines. A later
 * Temizle reads that file back and sends a shell delete for each line whose owner process is gone.
 * OluSahipliSimgeleriSil works without the file: it finds the taskbar and overflow toolbars, reads
 * each button's data out of the toolbar owner's memory, and deletes icons whose window no longer
 * exists. The public methods swallow exceptions and report a count or false instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Çöken önceki örneklerden bildirim alanında kalan, sahibi artık yaşamayan hayalet simgeleri temizler.
/// Yakılan simgeler oturuma özel bir iz dosyasına yazılır. Sonraki açılışta sahibi ölü olanlar shell'den silinir.
/// </summary>
internal static class TepsiHayaletTemizleyici
{
    /// <summary>
    /// Every call here uses this message, so each Shell_NotifyIconW call asks the shell to remove
    /// the icon identified by the window handle and uID.
    /// </summary>
    private const uint NIM_DELETE = 0x00000002;
    /// <summary>
    /// Cap on the number of lines kept in the trace file: with 20, a 21st Kaydet drops the oldest
    /// line.
    /// </summary>
    private const int EnFazlaGirdi = 20;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint mesaj, ref NOTIFYICONDATA veri);

    /// <summary>
    /// Managed copy of the shell icon record. The fixed-size strings and the field order set the
    /// size that cbSize reports. For a delete, only hWnd and uID carry data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    /// <summary>
    /// For example, session 2 gives the path "tepsi-simge-2.txt" in the application base directory,
    /// so a per-session file never mixes handles from different desktops.
    /// </summary>
    private static string Dosya()
    {
        // Her oturumun kendi iz dosyası olur.
        int yeniOturum = Process.GetCurrentProcess().SessionId;
        return Path.Combine(AppContext.BaseDirectory, $"tepsi-simge-{yeniOturum}.txt");
    }

    /// <summary>İz dosyasındaki, sahibi artık yaşamayan simgeleri siler ve silinen sayısını döner.</summary>
    public static int Temizle()
    {
        // Counts only deletions the shell reported as successful. A line with a dead owner is
        // dropped from the file even when its delete fails.
        int silinen = 0;
        try
        {
            string dosya = Dosya();
            // No file means nothing was recorded in this session, so there is nothing to clean.
            if (!File.Exists(dosya)) return 0;

            int benim = Environment.ProcessId;
            var kalanlar = new List<string>();
            foreach (var satir in File.ReadAllLines(dosya))
            {
                var parca = satir.Split('|');
                // Lines with fewer than three fields or with unparsable numbers are not added to
                // kalanlar, so they vanish when the file is rewritten.
                if (parca.Length < 3) continue;
                if (!long.TryParse(parca[0], out long pengere) || !uint.TryParse(parca[1], out uint uID) || !int.TryParse(parca[2], out var piPid)) continue;

                // Sahibi yaşıyorsa girdiye dokunulmaz.
                if (piPid == benim || SurecYasiyor(piPid)) { kalanlar.Add(satir); continue; }

                // Only the handle and id identify the icon to delete. The text fields are set to
                // empty strings and the other fields stay zero.
                var veri = new NOTIFYICONDATA { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = new IntPtr(pengere), uID = uID, szTip = "", szInfo = "", szInfoTitle = "" };
                if (Shell_NotifyIconW(NIM_DELETE, ref veri)) silinen++;
            }
            // The file is rewritten with only the surviving lines, so each dead entry is tried
            // once. A failed read or write is swallowed below, and the count reached so far is
            // still returned.
            File.WriteAllLines(dosya, kalanlar);
        }
        catch { }
        return silinen;
    }

    /// <summary>
    /// Yakılan simgenin pencere tutamacını, kimliğini ve süreç kimliğini iz dosyasına yazar.
    /// Dosya son <see cref="EnFazlaGirdi"/> girdiyle sınırlı tutulur.
    /// </summary>
    public static bool Kaydet(NotifyIcon simge)
    {
        try
        {
            // NotifyIcon exposes neither its hidden message window nor its icon id publicly, so
            // both are read through reflection from the private fields _window and _id. If a field
            // is not found, GetField yields null and the method returns false.
            var tur = typeof(NotifyIcon);
            var pencere = tur.GetField("_window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(simge) as NativeWindow;
            object? pid = tur.GetField("_id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(simge);
            // A zero handle means the icon's window does not exist yet, so there would be nothing
            // for a later delete to target.
            if (pencere is null || pencere.Handle == IntPtr.Zero || pid is not uint uID) return false;

            string dosya = Dosya();
            var satirlar = File.Exists(dosya) ? File.ReadAllLines(dosya).ToList() : new List<string>();
            // Each line has the form handle|id|pid, for example 132456|1|4812, in the same field
            // order Temizle splits and parses.
            satirlar.Add($"{pencere.Handle.ToInt64()}|{uID}|{Environment.ProcessId}");
            // Trimming keeps the newest lines: with 23 lines and a cap of 20, Skip(3) drops the
            // three oldest.
            if (satirlar.Count > EnFazlaGirdi) satirlar = satirlar.Skip(satirlar.Count - EnFazlaGirdi).ToList();
            File.WriteAllLines(dosya, satirlar);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Görev çubuğu ve taşma alanı araç çubuklarında, sahip penceresi artık bulunmayan simgeleri siler.
    /// </summary>
    public static int OluSahipliSimgeleriSil()
    {
        int silinen = 0;
        try
        {
            // Each lookup searches under the previous result, walking Shell_TrayWnd, TrayNotifyWnd
            // and SysPager down to the visible tray toolbar.
            IntPtr shellTray = FindWindowW("Shell_TrayWnd", null);
            IntPtr notify = FindWindowExW(shellTray, IntPtr.Zero, "TrayNotifyWnd", null);
            IntPtr sysPager = FindWindowExW(notify, IntPtr.Zero, "SysPager", null);
            IntPtr overflow = FindWindowW("NotifyIconOverflowWindow", null); // taşma alanının ayrı bir araç çubuğu var
            IntPtr[] tepsiler = { FindWindowExW(sysPager, IntPtr.Zero, "ToolbarWindow32", null), FindWindowExW(overflow, IntPtr.Zero, "ToolbarWindow32", null) };
            for (int i = 0; i < tepsiler.Length; i++)
            {
                IntPtr arac = tepsiler[i];
                // A toolbar handle of zero is skipped, and the deletion counts from both toolbars
                // are summed.
                if (arac != IntPtr.Zero) silinen += AracCubugunuTemizle(arac);
            }
        }
        catch { }
        return silinen;
    }

    /// <summary>
    /// Araç çubuğunun düğmelerini sahibi olan sürecin belleğinden okur. Düğmenin dwData alanının
    /// gösterdiği veride pencere tutamacı geçersizse o simge silinir.
    /// <para><c>TBBUTTON: 64 bitte 32 bayt, dwData 16'da; 32 bitte 20 bayt, dwData 12'de.</c></para>
    /// </summary>
    private static int AracCubugunuTemizle(IntPtr arac)
    {
        bool kendi64 = Environment.Is64BitOperatingSystem;
        if (kendi64 && IntPtr.Size == 4) return 0; // 32 bit sürece 64 bitlik araç çubuğu okunamaz

        // hwndBoyut is the width of the handle stored at the start of the dwData block. The block
        // read later is that width plus 4 bytes for the uID that follows it.
        int toplamBayt = kendi64 ? 32 : 20, dData = kendi64 ? 16 : 12, hwndBoyut = kendi64 ? 8 : 4;

        // The toolbar lives in another process, and its process id is needed to open that process
        // for memory access.
        GetWindowThreadProcessId(arac, out uint pid);
        IntPtr surec = OpenProcess(0x0400 | 0x0020 | 0x0010 | 0x0008, false, pid);
        // If the process cannot be opened, nothing is cleaned and 0 is returned.
        if (surec == IntPtr.Zero) return 0;

        IntPtr kendi = IntPtr.Zero;
        int silinen = 0;
        try
        {
            // TB_GETBUTTON writes its result into the memory of the toolbar's own process, so a
            // 64-byte scratch block is allocated there. A button record of at most 32 bytes fits
            // in it.
            kendi = VirtualAllocEx(surec, IntPtr.Zero, 64, 0x1000 | 0x2000, 0x04);
            if (kendi == IntPtr.Zero) return 0;
            // This is the button count. The loop below also stops after 200 buttons, which bounds
            // the work when the count is very large.
            int toplam = (int)SendMessageW(arac, 0x0418 /* TB_BUTTONCOUNT */, IntPtr.Zero, IntPtr.Zero);
            var ölüler = new List<(IntPtr pencere, uint uID)>();
            var tampon = new byte[toplamBayt];
            var oku = new byte[hwndBoyut + 4];
            for (int i = 0; i < toplam && i < 200; i++)
            {
                // Each button is first copied into the remote scratch block and then pulled into
                // tampon. A failed send or read skips only that button.
                if (SendMessageW(arac, 0x0417 /* TB_GETBUTTON */, (IntPtr)i, kendi) == IntPtr.Zero) continue;
                if (!ReadProcessMemory(surec, kendi, tampon, toplamBayt, out _)) continue;
                // dwData holds an address inside the toolbar's process. The window handle and uID
                // stored there are read next.
                nint HayaletAdresi = kendi64 ? (nint)BitConverter.ToInt64(tampon, dData) : BitConverter.ToInt32(tampon, dData);
                if (HayaletAdresi == IntPtr.Zero || !ReadProcessMemory(surec, HayaletAdresi, oku, oku.Length, out _)) continue;

                nint pengere = kendi64 ? (nint)BitConverter.ToInt64(oku, 0) : BitConverter.ToInt32(oku, 0);
                // An entry counts as dead only when its handle is non-zero and IsWindow rejects
                // it.
                uint uID = BitConverter.ToUInt32(oku, hwndBoyut);
                // Penceresi hâlâ var olan simgeler atlanır.
                if (pengere != IntPtr.Zero && !IsWindow(pengere)) ölüler.Add((pengere, uID));
            }

            // Deletes are sent only after the scan, so the button indices that TB_GETBUTTON walks
            // stay stable during the loop.
            foreach (var (pengere, uID) in ölüler)
            {
                var veri = new NOTIFYICONDATA { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = pengere, uID = uID, szTip = "", szInfo = "", szInfoTitle = "" };
                if (Shell_NotifyIconW(NIM_DELETE, ref veri)) silinen++;
            }
        }
        finally
        {
            // This cleanup runs on every path, including the early return after a failed
            // allocation. It frees any scratch block and closes the process handle.
            if (kendi != IntPtr.Zero) VirtualFreeEx(surec, kendi, UIntPtr.Zero, 0x8000);
            CloseHandle(surec);
        }
        return silinen;
    }

    /// <summary>
    /// A process counts as alive only if it is still running and has the same name as the current
    /// process. A process id reused by another program therefore counts as dead, and a failed
    /// lookup returns false.
    /// </summary>
    private static bool SurecYasiyor(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited && string.Equals(p.ProcessName, Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string? sinifAdi, string? baslik);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowExW(IntPtr ust, IntPtr sonra, string? sinifAdi, string? baslik);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern IntPtr SendMessageTimeoutW(IntPtr h, uint msg, IntPtr w, IntPtr l, uint bayrak, uint ms, out IntPtr sonuc);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr SendMessageW(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint erisim, bool miras, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr VirtualAllocEx(IntPtr p, IntPtr a, nuint boyut, uint tur, uint koruma);
    [DllImport("kernel32.dll")] private static extern bool VirtualFreeEx(IntPtr p, IntPtr a, nuint boyut, uint tur);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadProcessMemory(IntPtr p, IntPtr a, byte[] tampon, nint boyut, out nint okunan);

    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    private struct RECT { public int L, T, R, B; }
}
