using System.Runtime.InteropServices;

namespace MerkezKontrol.Agent.Services;

/// <summary>Uzak ekran oturumunda ekranı uyandırır ve oturum sürdükçe uyku/ekran kapanmasını engeller.</summary>
public static class EkranUyandirma
{
    private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

    public static void Uyandir()
    {
        // Fareyi yerinde oynatmak ekran koruyucuyu ve kapalı monitörü uyandırır.
        try { mouse_event(0x0001 /* MOVE */, 1, 0, 0, UIntPtr.Zero); mouse_event(0x0001, -1, 0, 0, UIntPtr.Zero); } catch { }
        try { SetThreadExecutionState(ES_DISPLAY_REQUIRED); } catch { }
    }

    public static void UyanikTut()
    {
        try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED); } catch { }
    }

    public static void SeansBitti()
    {
        try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
    }

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint esFlags);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extra);
}
