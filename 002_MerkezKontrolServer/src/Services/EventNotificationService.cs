using MerkezKontrol.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// BT Olay Takibi — konfigüre edilmiş olaylar karşılan durumlarda IT toplu postasına bildirim gönderir.
/// Olay türleri: session_open (Oturum Açıldı), session_close (Oturum Kapandı),
/// disk_critical (Disk Alanı Kritik), client_offline (İstemci Çevrimdışı).
/// </summary>
public sealed class EventNotificationService(
    IServiceScopeFactory scopeFactory,
    EmailService emailService,
    ILogger<EventNotificationService> logger)
{
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly EmailService _emailService = emailService;
    private readonly ILogger<EventNotificationService> _logger = logger;

    /// <summary>
    /// Olay bildirimi gönder. Hatalar yakalanıp yalnızca loglanır.
    /// </summary>
    /// <param name="eventType">Olay türü: session_open, session_close, disk_critical, client_offline</param>
    /// <param name="title">Konu başlığı</param>
    /// <param name="htmlContent">Mail içeriği (HTML)</param>
    public async Task NotifyAsync(string eventType, string title, string htmlContent)
    {
        try
        {
            // A fresh scope is needed because the DbContext is scoped while this service is
            // resolved outside any request; the scope also disposes the context when the method
            // returns.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

            // Bildirimler açık mı?
            var enabled = await db.AppSettings.FindAsync("EventNotificationEnabled");
            // Only the exact lowercase string "true" enables alerts; a missing row, "True" or "1"
            // all count as off.
            if (enabled?.Value != "true")
                return;

            // Bu olay türü seçili mi?
            var typesSetting = await db.AppSettings.FindAsync("EventNotificationTypes");
            // An empty or missing type list means every event type is sent, not none.
            if (!string.IsNullOrEmpty(typesSetting?.Value))
            {
                var selectedTypes = typesSetting.Value.Split(',')
                    .Select(t => t.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!selectedTypes.Contains(eventType))
                    return;
            }

            // BT toplu posta adreslerini al
            var emailSetting = await db.AppSettings.FindAsync("ItNotificationEmails");
            if (string.IsNullOrWhiteSpace(emailSetting?.Value))
                return;

            var emails = emailSetting.Value.Split([',', ';'])
                .Select(e => e.Trim())
                .Where(e => e.Contains('@'))
                .ToList();

            if (emails.Count == 0)
                return;

            // Kurum adı (şablonda kullanmak için, opsiyonel)
            var orgSetting = await db.AppSettings.FindAsync("OrganizationName");
            // A missing setting falls back to "BT", but a stored empty string is used as is and
            // leaves an empty bracket in the subject.
            var orgName = orgSetting?.Value ?? "BT";

            // Mail gönder
            var body = $@"
<div style='font-family:Segoe UI,Tahoma,sans-serif; max-width:600px; margin:0 auto; padding:20px;'>
    <div style='background:#d9534f; color:#fff; padding:16px 20px; border-radius:8px 8px 0 0; font-size:18px; font-weight:600;'>
        🔔 {title}
    </div>
    <div style='background:#fff; border:1px solid #ddd; border-top:none; padding:20px; border-radius:0 0 8px 8px;'>
        {htmlContent}
        <hr style='border:none; border-top:1px solid #eee; margin:20px 0;' />
        <p style='font-size:12px; color:#999;'>{orgName} - BT Yönetim Sistemi | {DateTimeOffset.Now:dd.MM.yyyy HH:mm}</p>
    </div>
</div>";

            // The tag "Event:{eventType}" lets sent mail be traced back to the event kind.
            await _emailService.SendAsync(emails, $"[{orgName}] {title}", body, $"Event:{eventType}", true);
        }
        catch (Exception ex)
        {
            // Every failure, database or mail, ends here so callers never see an exception from a
            // notification.
            _logger.LogWarning(ex, "Olay bildirimi gönderilemedi: {EventType}", eventType);
        }
    }
}
