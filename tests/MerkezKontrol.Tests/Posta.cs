using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MerkezKontrol.Tests;

/// <summary>
/// Yerel SMTP sunucusu (scripts/posta-baslat.sh: aiosmtpd, 127.0.0.1:2525, Maildir MK_POSTA_DIZINI ya da /tmp/mk-posta).
/// </summary>
internal static class Posta
{
    public static string Dizin => Environment.GetEnvironmentVariable("MK_POSTA_DIZINI") ?? "/tmp/mk-posta";

    /// <summary>Sunucunun SMTP ayarlarını yerel posta sunucusuna çevirir.</summary>
    public static async Task AyarlaAsync(IServiceProvider servisler)
    {
        using var kapsam = servisler.CreateScope();
        var db = kapsam.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        foreach (var (k, v) in new[] { ("SmtpHost", "127.0.0.1"), ("SmtpPort", "2525"), ("SmtpUseSsl", "false"),
                     ("SmtpUsername", ""), ("SmtpPassword", ""), ("SmtpSenderEmail", "merkez@test.local") })
        {
            var a = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == k);
            if (a is null) db.AppSettings.Add(new AppSettingEntity { Key = k, Value = v });
            else a.Value = v;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Alıcıya gelmiş postalar (ham metin: başlıklar ve gövde), gelene dek en çok <paramref name="saniye"/> bekler.</summary>
    public static async Task<List<string>> BekleAsync(string alici, Func<string, bool>? uyan = null, int saniye = 20)
    {
        var son = DateTime.UtcNow.AddSeconds(saniye);
        while (true)
        {
            var bulunan = Oku(alici).Where(m => uyan is null || uyan(m)).ToList();
            if (bulunan.Count > 0 || DateTime.UtcNow > son) return bulunan;
            await Task.Delay(300);
        }
    }

    /// <summary>Alıcıya şu ana dek gelmiş postalar.</summary>
    public static List<string> Oku(string alici) => Directory.Exists(Path.Combine(Dizin, "new"))
        ? Directory.GetFiles(Path.Combine(Dizin, "new")).Select(File.ReadAllText)
            .Where(m => m.Split('\n').Any(s => s.StartsWith("X-RcptTo: ") && s.Contains(alici, StringComparison.OrdinalIgnoreCase))).ToList()
        : new List<string>();
}
