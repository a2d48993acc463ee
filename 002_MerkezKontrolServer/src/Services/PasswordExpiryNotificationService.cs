/*
 * Sends password-expiry warning emails to Active Directory users and a summary report to IT
 * addresses, using settings stored in the database. ExecuteAsync waits two minutes, then calls
 * CheckAndNotifyAsync every twelve hours until the host stops. CheckAndNotifyAsync reads the
 * limits from AppSettings, picks cached users whose password age passed the warning point, and
 * mails each one who was not mailed in the last 24 hours. It then passes the matching-user count
 * to NotifyItUsersAsync, which sends at most one report per 24 hours. Both steps use the EmailLogs
 * table to skip repeats.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Şifresi süresi dolmak üzere olan AD kullanıcılarına mail bildirimi gönderir.
/// 12 saatte bir çalışır, PasswordExpiryWarningDays ayarına göre ve IT servisine rapor da gönderir.
/// </summary>
public sealed class PasswordExpiryNotificationService : BackgroundService
{
    /// <summary>
    /// A new scope is created on each run so that the database context is obtained fresh each cycle
    /// and released when the run ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly EmailService _emailService;
    private readonly ILogger<PasswordExpiryNotificationService> _logger;

    public PasswordExpiryNotificationService(
        IServiceScopeFactory scopeFactory,
        EmailService emailService,
        ILogger<PasswordExpiryNotificationService> logger)
    {
        _scopeFactory = scopeFactory;
        _emailService = emailService;
        _logger = logger;
    }

    /// <summary>
    /// An exception from a run is logged and the loop goes on, so one failed run does not stop
    /// later runs. Cancellation during either delay ends the service without an error.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndNotifyAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Şifre süresi kontrol servisi hatası");
            }

            try
            {
                await Task.Delay(TimeSpan.FromHours(12), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns early when no mail host is set or when the enable flag is not exactly "true". That
    /// comparison is case-sensitive, so "True" counts as disabled.
    /// </summary>
    private async Task CheckAndNotifyAsync()
    {
        var settings = await _emailService.GetMailSettingsAsync();
        if (string.IsNullOrEmpty(settings.Host)) return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Ayarları oku
        var maxAgeSetting = await db.AppSettings.FindAsync("PasswordMaxAgeDays");
        // A missing or non-numeric value falls back to 90 days; the warning period below falls
        // back to 7.
        var maxAgeDays = int.TryParse(maxAgeSetting?.Value, out var m) ? m : 90;

        var warningSetting = await db.AppSettings.FindAsync("PasswordExpiryWarningDays");
        var warningDays = int.TryParse(warningSetting?.Value, out var w) ? w : 7;

        var enabledSetting = await db.AppSettings.FindAsync("PasswordExpiryNotificationEnabled");
        if (enabledSetting?.Value != "true") return;

        var orgSetting = await db.AppSettings.FindAsync("OrganizationName");
        var orgName = orgSetting?.Value ?? "BT";

        var now = DateTimeOffset.UtcNow;
        // Users whose password was last set before this point are inside the warning window. With
        // 90 and 7, that means a password set more than 83 days ago.
        var expiryThreshold = now.AddDays(-(maxAgeDays - warningDays));

        // Uyarı gönderilmesi gereken kullanıcılar
        var expiringUsers = await db.AdUserCache
            .Where(u => u.IsEnabled
                && u.PasswordLastSet != null
                && u.PasswordLastSet < expiryThreshold
                && !string.IsNullOrEmpty(u.Email)
                && u.Email.Contains("@"))
            .ToListAsync();

        _logger.LogInformation("Şifre süresi dolacak {Count} kullanıcı bulundu (max: {Max} gün, uyarı: {Warning} gün)",
            expiringUsers.Count, maxAgeDays, warningDays);

        // Son 24 saat içinde zaten bildirim gönderilmiş kullanıcıları filtrele
        var cutoff = DateTime.UtcNow.AddHours(-24);
        var recentlyNotified = await db.EmailLogs
            .Where(e => e.MailType == "PasswordExpiry" && e.IsSuccess && e.SentAt > cutoff)
            .Select(e => e.Recipient)
            .ToListAsync();
        // Recipients are matched case-insensitively, so a different capitalisation of the same
        // address still counts as already notified.
        var notifiedSet = new HashSet<string>(recentlyNotified, StringComparer.OrdinalIgnoreCase);

        foreach (var user in expiringUsers)
        {
            var expiryDate = user.PasswordLastSet!.Value.AddDays(maxAgeDays);
            // The cast truncates toward zero. A password expiring in 6.9 days gives 6, and one
            // with less than a day left gives 0 and is skipped below, as is an already expired
            // one.
            var daysLeft = (int)((expiryDate - now).TotalDays);
            if (daysLeft <= 0 || notifiedSet.Contains(user.Email)) continue;

            var body = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:600px; margin:0 auto; padding:20px;'>
    <div style='background:#f0ad4e; color:#fff; padding:16px 20px; border-radius:8px 8px 0 0; font-size:18px; font-weight:600;'>
        ⚠️ Şifre Süresi Uyarısı
    </div>
    <div style='background:#fff; border:1px solid #ddd; border-top:none; padding:20px; border-radius:0 0 8px 8px;'>
        <p>Sayın <strong>{user.DisplayName}</strong>,</p>
        <p>Bilgisayar Açılış şifrenizin süresi <strong>{daysLeft} gün</strong> sonra dolacaktır.</p>
        <p><strong>Şifre son değiştirilme tarihi:</strong> {user.PasswordLastSet.Value.ToLocalTime():dd.MM.yyyy HH:mm}</p>
        <p><strong>Şifre bitiş tarihi:</strong> {expiryDate.ToLocalTime():dd.MM.yyyy}</p>
        <p>Lütfen şifrenizi en kısa sürede değiştirin. Şifrenizi değiştirmek için bilgisayarınızda <strong>Ctrl+Alt+Del</strong> tuşlarına basarak &quot;Parola değiştir&quot; seçeneğini kullanabilirsiniz.</p>
        <hr style='border:none; border-top:1px solid #eee; margin:20px 0;' />
        <p style='font-size:12px; color:#999;'>{orgName} - BT Yönetim Sistemi</p>
    </div>
</div>";

            // Only a successful send is logged here. Because the 24-hour filter counts only
            // successful EmailLogs entries, a failed send is retried on the next run.
            var (success, _) = await _emailService.SendAsync(user.Email,
                $"Şifre Süresi Uyarısı - {daysLeft} gün kaldı", body, "PasswordExpiry");

            if (success)
                _logger.LogInformation("Şifre uyarı maili gönderildi: {User} ({Days} gün kalan)", user.Username, daysLeft);
        }

        // IT servisine rapor gönder
        await NotifyItUsersAsync(db, expiringUsers.Count, maxAgeDays, warningDays, orgName);
    }

    /// <summary>
    /// IT servisine toplu rapor gönderir (günde 1 kez).
    /// </summary>
    private async Task NotifyItUsersAsync(MerkezKontrolDbContext db, int expiringCount, int maxAgeDays, int warningDays, string orgName)
    {
        // The report is sent only if the count is above zero and "password-expiry" is listed,
        // case-insensitively, in EventNotificationTypes.
        if (expiringCount == 0) return;

        // Bildirim türleri (AppSettings'ten)
        var notifTypes = await db.AppSettings.FindAsync("EventNotificationTypes");
        var types = (notifTypes?.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (!types.Contains("password-expiry", StringComparer.OrdinalIgnoreCase))
            return;

        var itEmails = await db.AppSettings.FindAsync("ItNotificationEmails");
        if (string.IsNullOrWhiteSpace(itEmails?.Value)) return;

        // Addresses may be separated by commas or semicolons. Entries without '@' are dropped, so
        // a setting with no valid address ends the method below.
        var emails = itEmails.Value.Split(new[] { ',', ';' })
            .Select(e => e.Trim())
            .Where(e => e.Contains('@'))
            .ToList();

        if (emails.Count == 0) return;

        // Aynı gün tekrar gönderilmesini engelle
        var cutoff = DateTime.UtcNow.AddHours(-24);
        // Any successful report in the last 24 hours blocks a new one, even though the service
        // runs every twelve hours.
        var alreadySent = await db.EmailLogs
            .AnyAsync(e => e.MailType == "PasswordExpiryReport" && e.IsSuccess && e.SentAt > cutoff);
        if (alreadySent) return;

        var body = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:600px; margin:0 auto; padding:20px;'>
    <div style='background:#5bc0de; color:#fff; padding:16px 20px; border-radius:8px 8px 0 0; font-size:18px; font-weight:600;'>
        📊 Şifre Süresi Raporu
    </div>
    <div style='background:#fff; border:1px solid #ddd; border-top:none; padding:20px; border-radius:0 0 8px 8px;'>
        <p><strong>{expiringCount}</strong> kullanıcının şifresi <strong>{warningDays}</strong> gün içinde dolacaktır.</p>
        <p>Şifre süresi politikası: <strong>{maxAgeDays}</strong> gün</p>
        <p>Detaylı bilgi için <a href='#'>MerkezKontrol</a> AD Kullanıcı Yönetimi sayfasını kontrol edin.</p>
        <hr style='border:none; border-top:1px solid #eee; margin:20px 0;' />
        <p style='font-size:12px; color:#999;'>{orgName} - BT Yönetim Sistemi</p>
    </div>
</div>";

        await _emailService.SendAsync(emails,
            $"Şifre Süresi Raporu - {expiringCount} kullanıcı", body, "PasswordExpiryReport", true);
    }
}
