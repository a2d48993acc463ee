/*
 * Keeps agent rows in the database current from heartbeats and folds duplicate rows for the same
 * machine into one agent id, alongside a Windows call that attaches a network share with given
 * credentials. Each public repository method opens its own DI scope and DbContext, so tracked
 * entities never carry over between calls. The only state shared across calls is the static
 * per-agent map of warning timestamps. CleanupDuplicateAgentsAsync finds older rows that match by
 * machine name or key, copies their useful fields onto the heartbeat's row and repoints their data
 * in the listed tables through KimlikTasiAsync. UpsertAgentAsync then refreshes the row and its
 * facility assignment.
 */
using System.Runtime.InteropServices;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>Native Windows network connection interop helper</summary>
internal sealed class NativeNetworkResource
{
    /// <summary>
    /// The only value copied into the native structure; it defaults to empty rather than null.
    /// </summary>
    public string RemoteName { get; set; } = string.Empty;

    public NativeNetworkResource()
    {
    }
}

/// <summary>P/Invoke methods for Windows networking</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Sequential layout with Unicode marshalling makes the managed fields line up with the native
    /// NETRESOURCE in order and width, so reordering or retyping a field would misalign every field
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        /// <summary>
        /// These int fields stay zero unless set; ConnectToNetworkResource sets only dwType.
        /// </summary>
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpLocalName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpRemoteName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpComment;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpProvider;
    }

    /// <summary>
    /// WNetAddConnection2 reports failure through its int return value rather than by throwing, so
    /// the caller must check it; password comes before username, as in the native signature.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(
        ref NETRESOURCE netResource,
        string password,
        string username,
        int flags);

    /// <summary>Connect to network share using NativeNetworkResource wrapper</summary>
    public static void ConnectToNetworkResource(NativeNetworkResource resource, System.Net.NetworkCredential credential)
    {
        // lpLocalName is left null, which under the Win32 API makes a connection to the share
        // without mapping a local drive letter.
        var netResource = new NETRESOURCE
        {
            dwType = 1, // RESOURCETYPE_DISK
            lpRemoteName = resource.RemoteName
        };

        // Ensure username includes domain if provided
        var userName = credential.UserName;
        // The domain is prefixed only to a bare name. For example, UserName "ali" with Domain
        // "CORP" becomes "CORP\ali", while "CORP\ali", "ali@corp" or an empty Domain leave the
        // name as given.
        if (!userName.Contains('\\') && !userName.Contains('@') && !string.IsNullOrEmpty(credential.Domain))
        {
            userName = $"{credential.Domain}\\{userName}";
        }

        // Flags 0 requests no extra options, so the connection is not stored in the user profile.
        var result = WNetAddConnection2(ref netResource, credential.Password, userName, 0);
        // 0 = success, 1219 = multiple connections to same resource (already connected)
        if (result != 0 && result != 1219)
        {
            // The raw Win32 code goes into the message, since no mapping to text is done here.
            throw new InvalidOperationException($"Ağ paylaşımına bağlanılamadı (Hata: {result})");
        }
    }
}

/// <summary>Agent veritabanı işlemleri</summary>
public sealed class AgentRepository : IAgentRepository
{
    /// <summary>Anahtarla eşleşen kayıt sayısı bu değeri aşarsa klon olarak sayılır ve
    /// anahtarla birleştirilmez.</summary>
    private const int AnahtarEslesmeSiniri = 2;

    /// <summary>Envanter içeriği aynıysa ve son kayıt bu süreden tazeyse yeniden
    /// yazılmaz.</summary>
    public const int EnvanterDokunmaSaati = 12;

    /// <summary>Aynı ajanın kimlik uyarısı en fazla saatte bir yazılır.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _anahtarUyarilari = new();

    /// <summary>Birleştirmede eski ajan kimliğinden yenisine taşınan tablolar ve kolonları.</summary>
    internal static readonly (string Tablo, string Kolon)[] KimlikTasinanTablolar =
    {
        ("hardware_inventory", "agent_id"),
        ("component_kunye", "agent_id"),
        ("agent_tag_assignments", "agent_id"),
        ("web_filter_group_members", "agent_id"),
        ("device_group_members", "device_identifier"),
        ("auto_shutdown_exclusion", "agent_id"),
        ("remote_sessions", "agent_id"),
        ("file_transfer_logs", "agent_id"),
        ("software_deployments", "agent_id"),
        ("admin_message_recipients", "agent_id"),
        ("agent_status_log", "agent_id"),
        ("agent_update_logs", "agent_id"),
        ("alert_logs", "agent_id"),
        ("auto_shutdown_log", "agent_id"),
        ("scheduled_task_logs", "agent_id"),
        ("session_logs", "agent_id"),
        ("usb_device_logs", "agent_id"),
        ("pending_agent_updates", "agent_id"),
    };

    /// <summary>
    /// Returns true and stamps the current time when the agent has no stamp or its last stamp is at
    /// least an hour old. For example, a stamp at 10:00 gives false at 10:30 and true at 11:00.
    /// </summary>
    private static bool AnahtarUyarisiYazilsinMi(string agentId)
    {
        var simdi = DateTime.UtcNow;
        if (_anahtarUyarilari.TryGetValue(agentId, out var son) && simdi - son < TimeSpan.FromHours(1))
            return false;
        _anahtarUyarilari[agentId] = simdi;
        return true;
    }

    /// <summary>
    /// Different content always forces a write, while identical content waits for the touch
    /// interval. For example, same JSON last updated 5 hours ago gives false, and 12 or more hours
    /// gives true.
    /// </summary>
    public static bool EnvanterYazilmali(bool ayniMi, DateTimeOffset sonGuncelleme, DateTimeOffset simdi)
        => !ayniMi || (simdi - sonGuncelleme).TotalHours >= EnvanterDokunmaSaati;
    /// <summary>
    /// Every method creates a scope from this factory and disposes it at the end, so each DbContext
    /// lives only for one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AgentRepository> _logger;

    public AgentRepository(IServiceScopeFactory scopeFactory, ILogger<AgentRepository> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns the ids of the merged-away rows, or an empty list when the heartbeat has no machine
    /// name or nothing matches.
    /// </summary>
    public async Task<List<string>> CleanupDuplicateAgentsAsync(AgentHeartbeat heartbeat)
    {
        if (string.IsNullOrEmpty(heartbeat.MachineName))
            return [];

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
        // A null key becomes empty, and an empty key turns off key matching in the query below.
        var anahtar = heartbeat.MachineKey ?? "";

        // Makine anahtari sinirdan fazla kayitla eslesiyorsa bu bir donanim kimligi degil,
        // klonlanmis bir imajin anahtaridir; o durumda anahtarla birlestirme yapilmaz.
        if (anahtar.Length > 0)
        {
            // The heartbeat's own row is excluded from the count. With a limit of 2, three other
            // rows sharing the key clear it, while two still allow merging by key.
            var anahtarEslesen = await db.Agents.CountAsync(a => a.AgentId != heartbeat.AgentId && a.MachineKey == anahtar);
            if (anahtarEslesen > AnahtarEslesmeSiniri)
            {
                _logger.LogWarning("[MAKINE] {Makine} makine anahtari {Adet} kayitla eslesiyor (sinir {Sinir}). Klonlanmis donanim kimligi olabilir; anahtarla birlestirme yapilmiyor.",
                    heartbeat.MachineName, anahtarEslesen, AnahtarEslesmeSiniri);
                anahtar = "";
            }
        }

        // A row matches by machine name as compared by the database, or by key only when the key
        // survived the clone check.
        var kopyalar = await db.Agents
            .Where(a => a.AgentId != heartbeat.AgentId && (a.MachineName == heartbeat.MachineName
                || (anahtar != "" && a.MachineKey == anahtar)))
            .ToListAsync();

        if (kopyalar.Count == 0)
            return [];

        // FindAsync tracks a found row, so it is already in Local. A new row is added only when no
        // row exists yet under the heartbeat's id, with FirstSeen set to now.
        var mevcut = await db.Agents.FindAsync(heartbeat.AgentId)
                     ?? new AgentEntity { AgentId = heartbeat.AgentId, MachineName = heartbeat.MachineName, FirstSeen = DateTimeOffset.UtcNow };
        if (!db.Agents.Local.Contains(mevcut))
            db.Agents.Add(mevcut);

        // The source for copied fields is the most recently seen duplicate; on equal LastSeen the
        // first in query order wins.
        var esleniyor = kopyalar.First(a => a.LastSeen == kopyalar.Max(k => k.LastSeen));
        // The current row's values win: fields are filled only when empty, maintenance is kept if
        // either row had it, and the earlier FirstSeen is kept.
        if (string.IsNullOrEmpty(mevcut.KunyeNo) && !string.IsNullOrEmpty(esleniyor.KunyeNo))
            mevcut.KunyeNo = esleniyor.KunyeNo;
        if (string.IsNullOrEmpty(mevcut.ComputerDescription))
            mevcut.ComputerDescription = esleniyor.ComputerDescription;
        if (!mevcut.IsMaintenance) mevcut.IsMaintenance = esleniyor.IsMaintenance;
        if (esleniyor.FirstSeen < mevcut.FirstSeen) mevcut.FirstSeen = esleniyor.FirstSeen;

        // The key is stored only when it passed the clone check above.
        if (!string.IsNullOrEmpty(anahtar)) mevcut.MachineKey = anahtar;

        // A name that differs, ignoring case, from the newest duplicate is recorded as a rename.
        // Otherwise any earlier rename history on the duplicate is carried over if the current row
        // has none.
        if (!string.IsNullOrEmpty(esleniyor.MachineName) &&
            !esleniyor.MachineName.Equals(heartbeat.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            mevcut.PreviousMachineName = esleniyor.MachineName;
            mevcut.RenamedAt = DateTimeOffset.UtcNow;
            _logger.LogInformation("[MAKINE ADI] Yeniden kurulumda ad degismis: {Eski} -> {Yeni} (ajan {AgentId})",
                esleniyor.MachineName, heartbeat.MachineName, heartbeat.AgentId);
        }
        else if (string.IsNullOrEmpty(mevcut.PreviousMachineName) && !string.IsNullOrEmpty(esleniyor.PreviousMachineName))
        {
            mevcut.PreviousMachineName = esleniyor.PreviousMachineName;
            mevcut.RenamedAt = esleniyor.RenamedAt;
        }

        // Saving first makes the row under the new id exist in the database before other tables
        // are repointed to that id.
        await db.SaveChangesAsync();

        foreach (var kopya in kopyalar)
        {
            await KimlikTasiAsync(db, kopya.AgentId, heartbeat.AgentId);
        }

        // The old rows are removed only after their data has been moved, because KimlikTasiAsync
        // works on the old ids.
        db.Agents.RemoveRange(kopyalar);
        await db.SaveChangesAsync();
        _logger.LogInformation("[MAKINE] {Makine} icin {Adet} eski kayit {AgentId} kimligine birlestirildi: {Eskiler}",
            heartbeat.MachineName, kopyalar.Count, heartbeat.AgentId, string.Join(", ", kopyalar.Select(a => a.AgentId)));

        return kopyalar.Select(a => a.AgentId).ToList();
    }

    /// <summary>Eski ajan kimligine bagli kayitlari yeni kimlige tasir; tasinamayan
    /// (cakisan) kopyalar silinir. Hata veren tablo loglanip atlanir.</summary>
    private async Task KimlikTasiAsync(MerkezKontrolDbContext db, string eski, string yeni)
    {
        // UPDATE IGNORE is MySQL syntax that skips rows whose new value would break a unique key.
        // The following DELETE removes those skipped rows still under the old id. Table and column
        // names come from the fixed list, the ids are SQL parameters, and the doubled braces
        // produce the {0} and {1} placeholders.
        foreach (var (tablo, kolon) in KimlikTasinanTablolar)
        {
            try
            {
                await db.Database.ExecuteSqlRawAsync(
                    $"UPDATE IGNORE `{tablo}` SET `{kolon}` = {{0}} WHERE `{kolon}` = {{1}}",
                    yeni, eski);
                await db.Database.ExecuteSqlRawAsync(
                    $"DELETE FROM `{tablo}` WHERE `{kolon}` = {{0}}", eski);
            }
            catch (Exception ex)
            {
                // A failing table is skipped and the loop goes on. With no transaction, tables
                // already processed stay moved.
                _logger.LogWarning(ex, "Kayit birlestirmede {Tablo} tasinamadi: {Eski} -> {Yeni}", tablo, eski, yeni);
            }
        }
    }

    /// <summary>
    /// Creates the row on the first heartbeat and otherwise overwrites it. Some fields keep their
    /// stored value when the heartbeat's value is empty.
    /// </summary>
    public async Task UpsertAgentAsync(AgentHeartbeat heartbeat)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var existing = await db.Agents.FindAsync(heartbeat.AgentId);
        if (existing is null)
        {
            existing = new AgentEntity
            {
                AgentId = heartbeat.AgentId,
                FirstSeen = DateTimeOffset.UtcNow
            };
            db.Agents.Add(existing);
        }

        // Bilgisayar adi degistiyse eski ad ve degisim zamani saklanir.
        var eskiAd = existing.MachineName;
        // A rename is recorded only when both names are non-empty and differ ignoring case. On a
        // new row the old name is empty, so nothing is recorded.
        var adDegisti = !string.IsNullOrEmpty(eskiAd)
                        && !string.IsNullOrEmpty(heartbeat.MachineName)
                        && !eskiAd.Equals(heartbeat.MachineName, StringComparison.OrdinalIgnoreCase);
        if (adDegisti)
        {
            existing.PreviousMachineName = eskiAd;
            existing.RenamedAt = DateTimeOffset.UtcNow;
            // Bilgisayar adina bagli otomatik kapatma istisnalari da yeni ada tasinir.
            var izins = await db.AutoShutdownExclusions
                .Where(e => e.AgentId == existing.AgentId).ToListAsync();
            // These tracked exclusions are written by the single SaveChangesAsync at the end,
            // together with the agent row.
            foreach (var izin in izins) izin.MachineName = heartbeat.MachineName;
            _logger.LogInformation("[MAKINE ADI] {Eski} -> {Yeni} (ajan {AgentId})",
                eskiAd, heartbeat.MachineName, existing.AgentId);
        }

        existing.MachineName = heartbeat.MachineName;
        // Kayitli makine anahtari gelenle farkliysa ayni ajan kimligini iki makine
        // kullaniyor olabilir; uyari ajan basina en fazla saatte bir yazilir.
        var gelenAnahtar = heartbeat.MachineKey ?? "";
        // Because of short-circuit evaluation the rate limiter is consulted, and the time stamped,
        // only when the keys really differ.
        if (gelenAnahtar.Length > 0 && existing.MachineKey.Length > 0
            && !string.Equals(existing.MachineKey, gelenAnahtar, StringComparison.OrdinalIgnoreCase)
            && AnahtarUyarisiYazilsinMi(existing.AgentId))
        {
            _logger.LogWarning("[KIMLIK CAKISMASI] Ajan {AgentId} ({Ad}) farkli bir donanimdan bildirdi: kayitli anahtar {Eski}, gelen {Yeni}. Ayni ajan kimligini KULLANAN IKI MAKINE olabilir (sysprep yapilmadan klonlanmis goruntu); o durumda yalnizca biri yonetilebilir ve guncelleme otekine HIC gitmez. Cozum: bir makinede ajani durdurup kurulum klasorundeki .agent-id dosyasini silin ve ajani yeniden baslatin.",
                existing.AgentId, heartbeat.MachineName, existing.MachineKey, gelenAnahtar);
        }
        // The incoming key replaces the stored one even after a warning, so the stored key follows
        // whichever machine reported last.
        if (gelenAnahtar.Length > 0)
            existing.MachineKey = gelenAnahtar;
        existing.DomainName = heartbeat.DomainName;
        // Gelen IP kullanilabilir degilse, kayitli kullanilabilir IP ezilmez.
        if (AgAdresi.KullanilabilirMi(heartbeat.IpAddress) || !AgAdresi.KullanilabilirMi(existing.IpAddress))
            existing.IpAddress = heartbeat.IpAddress ?? "";

        // MAC adresi bos gelirse kayitli deger korunur.
        if (!string.IsNullOrWhiteSpace(heartbeat.MacAddress))
            existing.MacAddress = heartbeat.MacAddress;
        existing.OsVersion = heartbeat.OsVersion;
        // Aktif kullanici bos gelirse kayitli deger korunur.
        if (!string.IsNullOrEmpty(heartbeat.ActiveUser))
            existing.ActiveUser = heartbeat.ActiveUser;
        existing.CpuUsage = heartbeat.CpuUsage;
        existing.MemoryUsageMb = heartbeat.MemoryUsageMb;
        existing.TotalMemoryMb = heartbeat.TotalMemoryMb;
        // A report with zero total disk size keeps both stored disk values.
        if (heartbeat.DiskTotalBytes > 0)
        {
            existing.DiskFreeBytes = heartbeat.DiskFreeBytes;
            existing.DiskTotalBytes = heartbeat.DiskTotalBytes;
        }
        existing.MonitorCount = heartbeat.MonitorCount;
        existing.Status = (int)heartbeat.Status;
        existing.AgentVersion = heartbeat.AgentVersion;
        existing.LastSeen = DateTimeOffset.UtcNow;
        // A missing boot time keeps the stored one.
        if (heartbeat.AcilisZamani.HasValue)
            existing.AcilisZamani = heartbeat.AcilisZamani;
        existing.IsActive = true;

        if (!string.IsNullOrEmpty(heartbeat.ComputerDescription))
            existing.ComputerDescription = heartbeat.ComputerDescription;

        // Tesis atamasi, kimlik alanlari guncellendikten sonra yapilir.
        var atama = scope.ServiceProvider.GetRequiredService<TesisAtamaServisi>();
        // Receives the stored IP, which may be an older value kept by the check above, instead of
        // the heartbeat's. The returned flag says whether the facility changed.
        var tesisDegisti = await atama.AtamaYapAsync(
            existing, heartbeat.TesisKodu, existing.IpAddress,
            heartbeat.MachineName, heartbeat.DomainName);

        // One save covers the agent row, the exclusions and any changes the assignment made to the
        // tracked agent.
        await db.SaveChangesAsync();

        // Tesis degistiyse kapsam onbellegi kayittan sonra temizlenir.
        if (tesisDegisti)
        {
            // The cache is cleared only after the save, so nothing reloads the old facility from
            // the database.
            scope.ServiceProvider.GetRequiredService<KapsamServisi>().Temizle();
            _logger.LogInformation("[TESIS] {Makine} -> tesis {TesisId} ({Kaynak})",
                existing.MachineName, existing.FacilityId, existing.FacilitySource);
        }
    }

    /// <summary>
    /// An unknown id is ignored. For a known agent, LastSeen records when it went offline.
    /// </summary>
    public async Task SetAgentOfflineAsync(string agentId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var agent = await db.Agents.FindAsync(agentId);
        if (agent is not null)
        {
            agent.Status = (int)AgentStatus.Offline;
            agent.LastSeen = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Loads the whole table, sorted by machine name.
    /// </summary>
    public async Task<List<AgentEntity>> GetAllAgentsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        return await db.Agents.OrderBy(a => a.MachineName).ToListAsync();
    }

    public async Task<AgentEntity?> GetAgentAsync(string agentId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        return await db.Agents.FindAsync(agentId);
    }

    public async Task LogDeploymentAsync(DeploymentLogEntity log)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        db.DeploymentLogs.Add(log);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the newest entries first, at most count of them.
    /// </summary>
    public async Task<List<DeploymentLogEntity>> GetDeploymentLogsAsync(int count = 100)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        return await db.DeploymentLogs
            .OrderByDescending(d => d.DeployedAt)
            .Take(count)
            .ToListAsync();
    }

    public async Task<RemoteSessionEntity> StartSessionAsync(string agentId, string machineName, string adminUser)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var session = new RemoteSessionEntity
        {
            AgentId = agentId,
            MachineName = machineName,
            AdminUser = adminUser,
            StartedAt = DateTimeOffset.UtcNow
        };
        db.RemoteSessions.Add(session);
        // The entity is returned after saving, so any key generated by the database is already set
        // on it.
        await db.SaveChangesAsync();
        return session;
    }

    public async Task EndSessionAsync(int sessionId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var session = await db.RemoteSessions.FindAsync(sessionId);
        if (session is not null)
        {
            session.EndedAt = DateTimeOffset.UtcNow;
            // The fraction of a second is dropped, so 90.9 seconds is stored as 90. A second call
            // overwrites EndedAt and the duration.
            session.DurationSeconds = (int)(session.EndedAt.Value - session.StartedAt).TotalSeconds;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// One inventory row per agent, found by AgentId.
    /// </summary>
    public async Task UpsertHardwareInventoryAsync(string agentId, string inventoryJson)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        var record = await db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);

        if (record is null)
        {
            record = new HardwareInventoryEntity
            {
                AgentId = agentId,
                CollectedAt = DateTimeOffset.UtcNow
            };
            db.HardwareInventories.Add(record);
        }

        // Kayit taze ve icerik ayniysa dokunulmaz.
        var kayitYeni = record.Id == 0;
        // Id 0 marks a row not yet saved, and a new row never counts as the same content.
        var ayni = !kayitYeni && string.Equals(record.InventoryJson, inventoryJson, StringComparison.Ordinal);
        // For example, identical JSON last updated 3 hours ago returns here without saving.
        if (!EnvanterYazilmali(ayni, record.UpdatedAt, DateTimeOffset.UtcNow))
            return;
        if (!ayni)
        {
            record.InventoryJson = inventoryJson;
        }
        // UpdatedAt is refreshed even when the content is unchanged; this is the periodic touch
        // that EnvanterYazilmali allows.
        record.UpdatedAt = DateTimeOffset.UtcNow;

        await db.SaveChangesAsync();
    }

    public async Task<HardwareInventoryEntity?> GetHardwareInventoryAsync(string agentId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();

        // Returns null when the agent has no inventory row yet.
        return await db.HardwareInventories
            .FirstOrDefaultAsync(h => h.AgentId == agentId);
    }
}
