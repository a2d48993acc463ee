using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MerkezKontrol.Agent.Interop;

/// <summary>Oturum yardımcıları: servis (Session 0) tespiti ve ajanın kendisini kullanıcı oturumunda başlatması.</summary>
public static class SessionHelper
{
    public static bool IsSession0()
    {
        try { return Process.GetCurrentProcess().SessionId == 0; }
        catch { return false; }
    }

    public static bool IsRunningAsSystem() => Services.Masaustu.OturumKullanicisi.SistemHesabi;

    /// <summary>Ajanın exe'sini verilen oturumun kullanıcısı adına başlatır; süreç kimliği, başarısızsa 0 döner.</summary>
    public static int SpawnInSession(uint sessionId, string[] args)
    {
        IntPtr kullanici = IntPtr.Zero, birincil = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out kullanici)) return 0;
            if (!DuplicateTokenEx(kullanici, 0x02000000 /* MAXIMUM_ALLOWED */, IntPtr.Zero, 2 /* Impersonation */, 1 /* Primary */, out birincil)) return 0;
            var exe = Environment.ProcessPath!;
            var komut = "\"" + exe + "\" " + string.Join(" ", args);
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(birincil, null, komut, IntPtr.Zero, IntPtr.Zero, false, 0x08000000 /* CREATE_NO_WINDOW */,
                    IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out var pi)) return 0;
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }
        catch { return 0; }
        finally
        {
            if (birincil != IntPtr.Zero) CloseHandle(birincil);
            if (kullanici != IntPtr.Zero) CloseHandle(kullanici);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr yeni);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
}
