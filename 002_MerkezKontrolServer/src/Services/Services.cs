/*
 * Support code for the server's software deployment and mail features. DagitimKaydi trims a
 * deployment outcome to column sizes and writes it through IAgentRepository; a failed write is
 * only logged. DagitimKimligi reads the network-wide deployment account from AppSettings and
 * decrypts its password. DagitimTakipServisi is a hosted loop that starts after 2 minutes, runs
 * every 15 minutes, marks deployments stuck in an active status for over 3 hours as failed, and
 * recounts their parent tasks. EmailService reads SMTP settings from AppSettings on every call,
 * sends HTML mail with MailKit, writes one EmailLogs row per recipient, and on failure hands the
 * mail to MailKuyrukServisi unless the call came from that queue.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Renci.SshNet;
using System.Net.NetworkInformation;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Dağıtım denetim kaydı için kolaylaştırıcı.
/// <para>
/// Ağ üzerinden yapılan dağıtımlarda "kim, kimi, hangi hesapla, ne zaman yaptı"
/// bilgisi DeploymentLogEntity tablosuna yazılır.
/// </para>
/// </summary>
public static class DagitimKaydi
{
    /// <summary>Otomatik dağıtım girişlerinde başlatan alanına yazılan değer.</summary>
    public const string Otomatik = "(otomatik dağıtım)";

    /// <summary>
    /// The message is cut so that it never exceeds this length, ellipsis included.
    /// </summary>
    private const int MesajSiniri = 1000; // DeploymentLogEntity.Message sütun boyutu

    /// <summary>
    /// Ağ hesabını "DOMAIN\kullanıcı" biçiminde döndürür. Kullanıcı boşsa boş döner; kullanıcıda
    /// @ veya \ varsa (hesap zaten tam ad) ya da domain boşsa kullanıcı adı olduğu gibi döner.
    /// </summary>
    public static string HesapAdi(string domain, string kullanici)
    {
        // Blank or whitespace-only users give an empty account, even when a domain is set.
        if (string.IsNullOrWhiteSpace(kullanici)) return "";
        if (kullanici.Contains('\\') || kullanici.Contains('@') || string.IsNullOrWhiteSpace(domain))
            return kullanici;
        return $"{domain}\\{kullanici}";
    }

    /// <summary>Dağıtım kaydını kalıcı olarak yazar; kayıt hatası akışı bozmaz.</summary>
    public static async Task YazAsync(IAgentRepository depo, ILogger logger,
        string hedef, string baslatan, bool basarili, string mesaj, string? hesap = null)
    {
        // Hesap bilgisi denetim izi için mesaja eklenir
        string mesajMeta = string.IsNullOrWhiteSpace(hesap) ? mesaj : $"{mesaj} [hesap: {hesap}]";

        // A 1200-character message becomes its first 999 characters plus "…", exactly 1000, so it
        // fits the Message column.
        if (mesajMeta.Length > MesajSiniri) mesajMeta = mesajMeta[..(MesajSiniri - 1)] + "…";

        // The initiator and target are clipped to 128 and 256 characters, and a null target is
        // stored as an empty string. The error log below still uses the unclipped target.
        string baslatanAlan = string.IsNullOrWhiteSpace(baslatan) ? "" : baslatan;
        if (baslatanAlan.Length > 128) baslatanAlan = baslatanAlan[..128];
        string hedefAlan = hedef ?? "";
        if (hedefAlan.Length > 256) hedefAlan = hedefAlan[..256];

        // Any exception from the repository is caught, so callers cannot tell whether the audit
        // row was stored.
        try
        {
            await depo.LogDeploymentAsync(new DeploymentLogEntity
            {
                TargetHost = hedefAlan,
                DeployedBy = baslatanAlan,
                Success = basarili,
                Message = mesajMeta,
                DeployedAt = DateTimeOffset.UtcNow
            });
        }
        catch (Exception ex)
        {
            // Denetim kaydı yazılamasa da asıl akış devam eder.
            LoggerExtensions.LogError(logger, ex, "Dağıtım kaydı yazılamadı: {Target}", hedef);
        }
    }
}

/// <summary>
/// Ağ genelinde dağıtım çalıştırmak için kullanılan hesap bilgisi. Ayarlardan
/// ("Dağıtım Kullanıcısı/Şifresi") okunur; hedef makinede yerel yönetici olmalı
/// (ör. DOMAIN\administrator). Tüm ağ için tek bir hesap varsayılır.
/// </summary>
public sealed record DagitimKimligi(string Kullanici, string Sifre, string EtkiAlani)
{
    /// <summary>Hiç yapılandırılmamış kimlik; ağ dağıtımı engellenir.</summary>
    public static readonly DagitimKimligi Yok = new(Kullanici: "", Sifre: "", EtkiAlani: "");

    /// <summary>Dağıtım kullanıcısı ve şifresi her ikisi de doluysa true.</summary>
    public bool Var => !string.IsNullOrWhiteSpace(Kullanici) && !string.IsNullOrWhiteSpace(Sifre);

    /// <summary>Dağıtım hesabı tanımlı olmadığında gösterilecek mesaj.</summary>
    public const string EksikMesaji =
        "Dağıtım kullanıcısı tanımlı değil. Ayarlar → Genel → Sunucu Bağlantısı altında " +
        "\"Dağıtım Kullanıcısı\" ve \"Dağıtım Şifresi\" doldurulmalı; hesap hedef makinede yerel yönetici olmalı (ör. DOMAIN\\administrator). " +
        "Alternatif olarak Ağ Yapılandırma'da bu hedefin IP grubuna WMI kimliği tanımlanabilir.";

    /// <summary>Ayarlardan (DeployUsername/DeployPassword/DeployDomain) dağıtım kimliğini okur.</summary>
    public static async Task<DagitimKimligi> CozAsync(MerkezKontrolDbContext db, CancellationToken token = default)
    {
        // Only the three deploy keys are loaded, read-only. A missing key simply has no entry, and
        // the lookups below fall back to an empty string.
        Dictionary<string, string> ak = await db.AppSettings.AsNoTracking()
            .Where(s => s.Key == "DeployUsername" || s.Key == "DeployPassword" || s.Key == "DeployDomain")
            .ToDictionaryAsync(s => s.Key, s => s.Value, token);

        string kullanici = (ak.GetValueOrDefault("DeployUsername") ?? "").Trim();
        string sifreHam = ak.GetValueOrDefault("DeployPassword") ?? "";
        // The stored password is decrypted when a SecretProtector is available; if there is none,
        // or Unprotect yields null, the raw stored value is used as is.
        string sifre = MerkezKontrol.Server.Services.SecretProtector.Current?.Unprotect(sifreHam) ?? sifreHam;
        string alan = (ak.GetValueOrDefault("DeployDomain") ?? "").Trim();

        // The user and password are both required, but the domain is optional. Either one missing
        // returns the shared Yok instance, whose Var is false.
        if (string.IsNullOrWhiteSpace(kullanici) || string.IsNullOrWhiteSpace(sifre))
            return Yok;

        return new DagitimKimligi(kullanici, sifre, alan);
    }
}

/// <summary>
/// 3 saatten uzun süre yanıtsız kalan yazılım dağıtımlarını başarısız olarak işaretleyen
/// ve bağlı dağıtım görevlerinin özetini yeniden hesaplayan arka plan hizmeti.
/// </summary>
public sealed class DagitimTakipServisi : BackgroundService
{
    /// <summary>
    /// Age threshold in hours. It is used both in the cutoff query and in the failure text written
    /// to each row.
    /// </summary>
    private const int SaatSiniri = 3;

    /// <summary>
    /// Statuses treated as still in progress. The entries are compared to Status exactly, including
    /// the Turkish "Kuyrukta" queue status.
    /// </summary>
    private static readonly string[] AsiliDurumlar = { "Downloading", "Installing", "Checking", "Kuyrukta" };

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<DagitimTakipServisi> _logger;

    public DagitimTakipServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory,
        ILogger<DagitimTakipServisi> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// The first scan waits 2 minutes. A cancellation during either wait ends the loop without
    /// throwing.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Sunucu ayağa kalkarken hemen taramaya gerek yok;
        // 15 dakikada bir kontrol yeterli.
        try { await Task.Delay(System.TimeSpan.FromMinutes(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed scan is logged and the loop goes on to the next round. Exceptions raised
            // while shutdown is in progress are not caught here.
            try { await BirTurAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                LoggerExtensions.LogWarning(_logger, ex, "[DAGITIM] Asili dagitim taramasi basarisiz");
            }

            try { await Task.Delay(System.TimeSpan.FromMinutes(15), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task BirTurAsync(CancellationToken ct)
    {
        // A fresh context for each round, so tracked entities do not pile up across the 15-minute
        // cycles.
        await using MerkezKontrolDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // 3 saatten eski aktif kayıtlar
        DateTimeOffset sinir = DateTimeOffset.UtcNow.AddHours(-SaatSiniri);

        // A row is stale when its status is active and it was created before now minus 3 hours.
        // The age is measured from CreatedAt, not from the last progress update.
        List<SoftwareDeploymentEntity> asilikalanlar = await db.SoftwareDeployments
            .Where(d => AsiliDurumlar.Contains(d.Status) && d.CreatedAt < sinir)
            .ToListAsync(ct);
        LoggerExtensions.LogInformation(_logger, "[DAGITIM] Asili dagitim taramasi: {Sayi} kayit ({Saat} saatten eski)",
            asilikalanlar.Count, SaatSiniri);

        if (asilikalanlar.Count == 0) return;

        foreach (SoftwareDeploymentEntity d in asilikalanlar)
        {
            // Turns the last status into a readable phrase for the failure message. Anything other
            // than the three named statuses, which here can only be "Kuyrukta", falls to
            // "kuyrukta".
            string asamaTurkce = d.Status switch
            {
                "Downloading" => "indiriliyor",
                "Installing" => "kuruluyor",
                "Checking" => "kontrol ediliyor",
                _ => "kuyrukta"
            };

            d.Status = "Failed";
            // Progress is forced to 100 so that the row shows as finished alongside its Failed
            // status.
            d.Progress = 100;
            d.ResultMessage = $"Makine {SaatSiniri} saattir yanıt vermedi (son durum: {asamaTurkce}). " +
                              "Ajan günlüğüne bakın; dağıtımı yeniden başlatabilirsiniz.";
            d.CompletedAt = DateTimeOffset.UtcNow;
        }

        // Saves the failure markings before the task recount, so they are stored even if the
        // recount later throws.
        await db.SaveChangesAsync(ct);

        // Etkilenen dağıtım görevlerinin özetini yeniden hesapla.
        List<int> gorevlerId = asilikalanlar.Where(d => d.TaskId.HasValue)
                                            .Select(d => d.TaskId!.Value)
                                            .Distinct()
                                            .ToList();
        foreach (int gorevId in gorevlerId)
        {
            // A task id whose task row no longer exists is skipped.
            DeploymentTaskEntity? gorev = await db.DeploymentTasks.FindAsync(new object[] { gorevId }, ct);
            if (gorev is null) continue;
            // All rows of the task are recounted, not only the stale ones, so the totals reflect
            // every target.
            List<SoftwareDeploymentEntity> satirlar = await db.SoftwareDeployments
                .Where(x => x.TaskId == gorevId).ToListAsync(ct);
            // 'Completed' ve 'AlreadyInstalled' ikisi de başarılı sayılır.
            gorev.CompletedCount = satirlar.Count(x => x.Status is "Completed" or "AlreadyInstalled");
            gorev.FailedCount = satirlar.Count(x => x.Status == "Failed");
            // Example: TotalTargets 5 with 3 successes and 2 failures gives 5 >= 5, and the task
            // becomes "Completed" even though some targets failed. With 4 counted it stays as it
            // was.
            if (gorev.CompletedCount + gorev.FailedCount >= gorev.TotalTargets)
            {
                gorev.Status = "Completed";
                gorev.CompletedAt = DateTimeOffset.UtcNow;
            }
        }

        await db.SaveChangesAsync(ct);
        LoggerExtensions.LogWarning(_logger, "[DAGITIM] {Sayi} dagitim {Saat} saattir yanitsiz kaldi, basarisiz isaretlendi",
            asilikalanlar.Count, SaatSiniri);
    }
}

/// <summary>
/// Sends mail over SMTP using settings stored in the database. It resolves a new DI scope for each
/// database access, so a single instance does not hold on to a DbContext.
/// </summary>
public sealed class EmailService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<EmailService> _logger;

    public EmailService(IServiceScopeFactory scopeFactory, ILogger<EmailService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <inheritdoc cref="SendAsync(List{string}, string, string, string, bool)"/>
    /// <remarks>
    /// Tek alıcı (string) aşırı yüklemesi. Gerçek gövde aşağıdaki List&lt;string&gt; aşırı yüklemesindedir.
    /// </remarks>
    public async Task<(bool success, string message)> SendAsync(string to, string subject, string htmlBody, string mailType = "")
        => await SendAsync(new List<string> { to }, subject, htmlBody, mailType);

    /// <summary>
    /// Mail gönderir; başarısız olursa maili MailKuyrukServisi aracılığıyla kuyruğa alır.
    /// </summary>
    /// <param name="kuyrugaAlma">Kuyruktan yeniden deneme yapılırken false geçilir (tekrar kuyruğa alma döngüsünü önler).</param>
    public async Task<(bool success, string message)> SendAsync(List<string> to, string subject, string htmlBody, string mailType = "", bool kuyrugaAlma = true)
    {
        // Settings are read again on every send, so changes made in the UI take effect without a
        // restart. A missing host returns failure before anything is logged or queued.
        MailSettings settings = await GetMailSettingsAsync();
        if (string.IsNullOrEmpty(settings.Host))
            return (false, "Mail sunucu ayarları yapılandırılmamış");

        try
        {
            MimeMessage message = new();
            message.From.Add(new MailboxAddress(settings.SenderName, settings.SenderEmail));
            // Blank entries are skipped and addresses that fail to parse are dropped silently.
            foreach (string recipient in to.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                if (MailboxAddress.TryParse(recipient, out MailboxAddress? parsedRecipient))
                    message.To.Add(parsedRecipient);
            }
            // If no address is valid, the method returns here without writing a log row and
            // without queueing the mail.
            if (message.To.Count == 0)
                return (false, "Geçerli alıcı adresi yok");
            message.Subject = subject;
            message.Body = new TextPart("html") { Text = htmlBody };

            using SmtpClient client = new();
            // UseSsl selects STARTTLS. Otherwise Auto lets MailKit choose the security mode from
            // the port and what the server offers.
            SecureSocketOptions security = settings.UseSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;
            await client.ConnectAsync(settings.Host, settings.Port, security);

            // Authentication happens only when a username is set, which allows open relays.
            if (!string.IsNullOrEmpty(settings.Username))
                await client.AuthenticateAsync(settings.Username, settings.Password);

            await client.SendAsync(message);
            await client.DisconnectAsync(true);

            // The log line and the log rows list the original recipients, including any that were
            // dropped as unparseable.
            LoggerExtensions.LogInformation(_logger, "Mail gönderildi: {Subject} -> {To}", subject, string.Join(", ", to));
            await SaveLogAsync(to, subject, mailType, true, null);
            return (true, "Mail gönderildi");
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogError(_logger, ex, "Mail gönderilemedi: {Subject}", subject);
            // The error is stored in its Turkish form before queueing. A failure while queueing is
            // handled inside KuyrugaAlAsync and does not change the result returned here.
            await SaveLogAsync(to, subject, mailType, false, HataCevirici.Turkce(ex));
            // Kuyruk servisi bu metodu kuyrugaAlma:false ile çağırır; o durumda tekrar kuyruğa alınmaz.
            if (kuyrugaAlma)
                await KuyrugaAlAsync(to, subject, htmlBody, mailType, HataCevirici.Turkce(ex));
            return (false, "Mail gönderilemedi: " + HataCevirici.Turkce(ex));
        }
    }

    // Gönderilemeyen maili kuyruğa alır.
    private async Task KuyrugaAlAsync(List<string> to, string subject, string htmlBody, string mailType, string hata)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            // If MailKuyrukServisi is not registered, GetService returns null and the mail is
            // discarded without a warning.
            MailKuyrukServisi? servis = scope.ServiceProvider.GetService<MailKuyrukServisi>();
            if (servis is null) return;
            await servis.KuyrugaAlAsync(to, subject, htmlBody, mailType, hata);
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(_logger, ex, "[MAILKUYRUK] Kuyruğa alınamadı");
        }
    }

    /// <summary>
    /// Example: SmtpPort "abc" or a missing port gives 587. UseSsl is true only for the exact
    /// lowercase text "true", so a stored "True" disables STARTTLS, while a missing key defaults to
    /// true.
    /// </summary>
    public async Task<MailSettings> GetMailSettingsAsync()
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        MerkezKontrolDbContext db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        Dictionary<string, string> settings = await db.AppSettings
            .Where(s => s.Key == "SmtpHost" || s.Key == "SmtpPort" || s.Key == "SmtpUsername"
                     || s.Key == "SmtpPassword" || s.Key == "SmtpUseSsl" || s.Key == "SmtpSenderEmail" || s.Key == "SmtpSenderName")
            .ToDictionaryAsync(s => s.Key, s => s.Value);

        return new MailSettings
        {
            Host = settings.GetValueOrDefault("SmtpHost", ""),
            Port = int.TryParse(settings.GetValueOrDefault("SmtpPort", "587"), out int apiInt) ? apiInt : 587,
            Username = settings.GetValueOrDefault("SmtpUsername", ""),
            Password = SecretProtector.Current?.Unprotect(settings.GetValueOrDefault("SmtpPassword", "")) ?? settings.GetValueOrDefault("SmtpPassword", ""),
            UseSsl = (settings.GetValueOrDefault("SmtpUseSsl", "true")) == "true",
            SenderEmail = settings.GetValueOrDefault("SmtpSenderEmail", ""),
            SenderName = settings.GetValueOrDefault("SmtpSenderName", "Talvirio")
        };
    }

    /// <summary>
    /// Uses the same connect and authenticate steps as SendAsync but sends nothing and writes no
    /// log rows, so it checks only that the host, port, security mode and credentials work.
    /// </summary>
    public async Task<(bool success, string message)> TestConnectionAsync()
    {
        MailSettings settings = await GetMailSettingsAsync();
        if (string.IsNullOrEmpty(settings.Host))
            return (false, "Mail sunucu ayarları yapılandırılmamış");

        try
        {
            using SmtpClient client = new();
            SecureSocketOptions security = settings.UseSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;
            await client.ConnectAsync(settings.Host, settings.Port, security);
            if (!string.IsNullOrEmpty(settings.Username))
                await client.AuthenticateAsync(settings.Username, settings.Password);
            await client.DisconnectAsync(true);
            return (true, "SMTP bağlantısı başarılı");
        }
        catch (Exception ex)
        {
            return (false, "SMTP bağlantı hatası: " + HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Writes one row per non-blank recipient, all saved in one SaveChanges call. The subject is
    /// clipped to 512 and the error to 1024 characters, and a null error is stored as an empty
    /// string. Failures are only logged, so logging never breaks a send.
    /// </summary>
    private async Task SaveLogAsync(List<string> to, string subject, string mailType, bool success, string? error)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            MerkezKontrolDbContext db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            foreach (string recipient in to.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                db.EmailLogs.Add(new EmailLogEntity
                {
                    Recipient = recipient,
                    Subject = subject.Length > 512 ? subject[..512] : subject,
                    MailType = mailType,
                    IsSuccess = success,
                    ErrorMessage = error?.Length > 1024 ? error[..1024] : (error ?? ""),
                    SentAt = DateTime.UtcNow
                });
            }
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(_logger, ex, "Mail log kaydedilemedi");
        }
    }

    /// <summary>
    /// The defaults match the fallbacks used in GetMailSettingsAsync, so a new instance looks like
    /// an unconfigured server on port 587 with STARTTLS.
    /// </summary>
    public sealed class MailSettings
    {
        public string Host { get; set; } = "";
        public int Port { get; set; } = 587;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public bool UseSsl { get; set; } = true;
        public string SenderEmail { get; set; } = "";
        public string SenderName { get; set; } = "Talvirio";
    }
}
