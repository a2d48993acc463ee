namespace MerkezKontrol.Shared;

using System;

/// <summary>Uygulamanın birleşik gösterim saati (Avrupa/İstanbul).</summary>
public static class Saat
{
    /// <summary>
    /// Windows kimliği önce, Linux/Docker kimliği yedek; ikisi de yoksa sabit UTC+3.
    /// </summary>
    private static TimeZoneInfo Bul()
    {
        // Trying both IDs makes the lookup work on Windows and on Linux/Docker hosts.
        foreach (var id in new[] { "Turkey Standard Time", "Europe/Istanbul" })
        {
            // Lookup failure on one ID is swallowed so the next ID or the fixed offset is tried.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { /* bu platformda yok */ }
        }
        // Istanbul artık yıl boyu sabit UTC+3 (2016'dan beri yaz saati yok).
        return TimeZoneInfo.CreateCustomTimeZone("TR", TimeSpan.FromHours(3), "Türkiye", "Türkiye");
    }

    /// <summary>
    /// Resolved once on first use of the class; every conversion afterwards uses this zone.
    /// </summary>
    private static readonly TimeZoneInfo Bolge = Bul();

    /// <summary>Şu anki yerel saat.</summary>
    public static DateTime Simdi => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Bolge).DateTime;

    /// <summary>Bugünün yerel tarihi (saat kısmı 00:00).</summary>
    public static DateTime Bugun => Simdi.Date;

    /// <summary>Verilen bir saati yerel saate çevirir.</summary>
    public static DateTime Yerel(DateTimeOffset zaman) => TimeZoneInfo.ConvertTime(zaman, Bolge).DateTime;

    /// <summary>Sunucunun UTC olarak tuttuğu bir <see cref="DateTime"/>'ı yerel saate çevirir.</summary>
    public static DateTime Yerel(DateTime utc)
        => Yerel(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)));

    /// <summary>Yönetici ekranı biçimi: "12.06.2026 14:35"; değer yoksa "—".</summary>
    public static string Bicim(DateTimeOffset? zaman)
        => zaman.HasValue ? Yerel(zaman.Value).ToString("dd.MM.yyyy HH:mm") : "—";
}
