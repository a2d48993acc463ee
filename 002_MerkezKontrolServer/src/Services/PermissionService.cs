/*
 * Answers permission questions for panel users from two sources. An ordinary username is resolved
 * by querying the user's role links, filtered to active users, and flattening each role's
 * permission rows. A stored "*" row satisfies any key in the yes/no check. A username that
 * MisafirServisi recognizes as a guest goes through MisafirYetkileriAsync instead, which loads the
 * guest record by its number and yields its stored permissions only while it is neither cancelled
 * nor past its end time. The nested Permissions class holds the keys, their display titles and the
 * default role mapping; the service caches nothing, so every call re-reads the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Catalogs and resolves permissions. Technicians are assigned roles; roles hold a set of
/// permissions. The "Admin" role bypasses all checks (single god-mode super user). For
/// finer tenant/group scoping, filter returned data by what the caller is allowed to see.
/// </summary>
public sealed class PermissionService
{
    /// <summary>
    /// Every query goes through this context and the service keeps no copy of results, so a change
    /// to roles, role permissions or a guest record is seen on the very next call.
    /// </summary>
    private readonly MerkezKontrolDbContext _db;

    // Natural permission set grouped by domain — every operation that exists in the system.
    public static class Permissions
    {
        /// <summary>
        /// As a stored permission row this value makes HasPermissionAsync return true for any
        /// requested key, but GetPermissionsAsync returns it as the literal string "*" without
        /// expanding it, so callers of that method have to recognize it themselves.
        /// </summary>
        public const string All = "*";

        // Fleet
        public const string DashboardView = "dashboard.view";
        /// <summary>
        /// Keys are plain dotted strings matched by exact value against the permission rows stored
        /// in the database, so changing a constant's value stops it matching rows saved with the
        /// old value.
        /// </summary>
        public const string AgentsView = "agents.view";
        public const string AgentsRemote = "agents.remote";
        public const string AgentsCommand = "agents.command";
        public const string AgentsRestart = "agents.restart";
        public const string AgentsServices = "agents.services";
        public const string AgentsFiles = "agents.files";
        public const string AgentsEventlog = "agents.eventlog";
        public const string AgentsUpdate = "agents.update";
        public const string AgentsDelete = "agents.delete";
        public const string AgentsKunye = "agents.kunye";
        public const string AgentsManage = "agents.manage";

        // Tags / alerts
        public const string TagsView = "tags.view";
        public const string TagsManage = "tags.manage";
        public const string AlertsView = "alerts.view";
        public const string AlertsManage = "alerts.manage";

        // USB policy
        public const string UsbView = "usb.view";
        public const string UsbManage = "usb.manage";

        // Application blocking
        public const string AppBlockView = "appblock.view";
        public const string AppBlockManage = "appblock.manage";

        // Login-screen notice (real-time desktop text)
        public const string MasaustuView = "masaustu.view";
        public const string MasaustuManage = "masaustu.manage";
        public const string BulkCommand = "bulk.command";

        // Deployment
        public const string DeployView = "deploy.view";
        /// <summary>
        /// Among the default roles other than Admin, only IT Yoneticisi lists the two deployment
        /// keys that follow; Helpdesk, Izleyici and Tesis Sorumlusu do not.
        /// </summary>
        public const string DeployExecute = "deploy.execute";
        public const string DeployManual = "deploy.manual";

        // Software / automation
        public const string SoftwareView = "software.view";
        public const string SoftwareManage = "software.manage";
        public const string SoftwareDeploy = "software.deploy";
        public const string SoftwareUninstall = "software.uninstall";
        public const string TasksView = "tasks.view";
        public const string TasksManage = "tasks.manage";
        public const string MessagesView = "messages.view";
        public const string MessagesSend = "messages.send";

        // Discovery
        public const string DiscoveryView = "discovery.view";
        public const string DiscoveryExecute = "discovery.execute";
        public const string DiscoveryDomains = "discovery.domains";

        // Network / printers / groups
        public const string NetworkView = "network.view";
        public const string NetworkScan = "network.scan";
        public const string NetworkManage = "network.manage";
        public const string PrintersView = "printers.view";
        public const string PrintersScan = "printers.scan";
        public const string PrintersManage = "printers.manage";
        public const string GroupsView = "groups.view";
        public const string GroupsManage = "groups.manage";
        public const string CredentialsView = "credentials.view";
        public const string CredentialsManage = "credentials.manage";
        public const string ScanLogsView = "scanlogs.view";

        // Settings / users
        public const string SettingsView = "settings.view";
        public const string SettingsManage = "settings.manage";
        /// <summary>
        /// No default role other than Admin lists UsersView, UsersManage or RolesManage, so out of
        /// the box only the "*" wildcard reaches user and role administration.
        /// </summary>
        public const string UsersView = "users.view";
        public const string UsersManage = "users.manage";
        public const string RolesManage = "roles.manage";

        // Maintenance
        public const string MaintenanceChrome = "maintenance.chrome";
        public const string MaintenanceProfiles = "maintenance.profiles";

        // Intelligence / security
        public const string DhcpAlertsView = "dhcp.alerts";
        public const string AdUsersView = "adusers.view";
        public const string AdUsersManage = "adusers.manage";
        public const string SessionsView = "sessions.view";
        public const string SessionsDrop = "sessions.drop";
        public const string SessionRulesView = "sessions.rules.view";
        public const string SessionRulesManage = "sessions.rules.manage";

        // Resources
        public const string AutoShutdownView = "autoshutdown.view";
        public const string AutoShutdownManage = "autoshutdown.manage";
        public const string VmwareView = "vmware.view";
        public const string VmwareManage = "vmware.manage";
        public const string WebFilterView = "webfilter.view";
        public const string WebFilterManage = "webfilter.manage";

        // Multi-facility
        public const string FacilitiesView = "facilities.view";
        public const string FacilitiesManage = "facilities.manage";
        public const string AuditView = "audit.view";

        // Helpdesk
        public const string TicketsView = "tickets.view";
        public const string TicketsManage = "tickets.manage";

        // Software licenses
        public const string LicensesView = "licenses.view";
        public const string LicensesManage = "licenses.manage";

        /// <summary>Panel lisansı — cihaz sayısı sınırı (edition). Yalnızca Admin.</summary>
        public const string ProductLicenseManage = "productlicense.manage";

        // Dosya dağıtımı
        public const string FilesDeploy = "files.deploy";

        // Güvenlik
        public const string SecurityRemediate = "security.remediate";
        /// <summary>
        /// BitLockerKeys, like BrowserHistory and ProductLicenseManage, appears in no DefaultRoles
        /// list, so among the default roles only Admin holds it, through the wildcard; any other
        /// role needs it assigned explicitly.
        /// </summary>
        public const string BitLockerKeys = "bitlocker.keys";

        // İçerik filtreleme — kayıt altına alınan tarayıcı geçmişi
        public const string BrowserHistory = "browser.history";

        // Uzak bağlantı — ekran kaydı (başlat/durdur; hasta ekranı etik kural yanıtı).
        public const string SessionsRecord = "sessions.record";
        /// <summary>
        /// Each constant from DashboardView through this one has an entry in AllPermissions below,
        /// while All has none; that dictionary is filled with indexer assignments, so a repeated
        /// key would silently overwrite the earlier title instead of throwing.
        /// </summary>
        public const string SessionsRecordView = "sessions.record.view";

        /// <summary>permission key → display title, used when seeding the Admin role.</summary>
        public static readonly Dictionary<string, string> AllPermissions = new()
        {
            [DashboardView] = "Dashboard'ı görme",
            [AgentsView] = "Bilgisayarları, envanteri, raporları, makine notlarını ve garanti bilgisini görme",
            [AgentsRemote] = "Uzak ekran bağlantısı, misafir bağlantısı oluşturma",
            [AgentsCommand] = "Uzak komut, makine araçları (port, güvenlik duvarı, kayıt defteri...), hız testi, betik kütüphanesi",
            [AgentsRestart] = "Bilgisayarı yeniden başlatma / kapatma / kilitleme",
            [AgentsServices] = "Windows hizmetlerini durdurma / başlatma",
            [AgentsFiles] = "Dosya yöneticisi (gönderme, indirme, silme, klasör)",
            [AgentsEventlog] = "Olay günlüğünü görme",
            [AgentsUpdate] = "Ajanı güncelleme",
            [AgentsDelete] = "Cihazı silme (ajanı kaldırır, kaydı siler)",
            [AgentsKunye] = "Künye (demirbaş) düzenleme, garanti sorgulama, zimmet",
            [AgentsManage] = "Bakım modu, kritik makine izleme, açıklama, tesis ataması",
            [TagsView] = "Kişisel bilgisayar etiketlerini görme",
            [TagsManage] = "Etiket oluşturma / düzenleme / silme",
            [AlertsView] = "Alarmları, alarm kurallarını ve izleme kurallarını (hizmet / port / klasör) görme",
            [AlertsManage] = "Alarm ve izleme kuralı oluşturma / düzenleme / silme",
            [UsbView] = "USB cihaz kayıtlarını görme",
            [UsbManage] = "USB depolama politikası ve geçici izin yönetimi",
            [AppBlockView] = "Uygulama engelleme kurallarını ve engellenen denemeleri görme",
            [AppBlockManage] = "Uygulama engelleme kuralı ve grup yönetimi (programı makinelerde çalıştırılamaz yapar)",
            [MasaustuView] = "Masaüstü bilgi ekranı şablonlarını görme",
            [MasaustuManage] = "Masaüstü ve kilit ekranı şablonu yönetimi",
            [BulkCommand] = "Toplu Komut sayfasını görme (komutu çalıştırmak için ayrıca \"Uzak komut\" yetkisi gerekir)",
            [DeployView] = "Ajan Dağıtım ve Dağıtım Takip sayfalarını görme",
            [DeployExecute] = "Ajanı uzaktan dağıtma",
            [DeployManual] = "Manuel dağıtım: kurulum betiği / paketi indirme (ajan anahtarını taşır)",
            [SoftwareView] = "Yazılım deposunu, yama kataloğunu ve yazılım envanterini görme",
            [SoftwareManage] = "Paket ekleme / düzenleme / silme, katalogdan depoya alma",
            [SoftwareDeploy] = "Yazılım dağıtımı başlatma",
            [SoftwareUninstall] = "Uzaktan yazılım kaldırma",
            [TasksView] = "Zamanlanmış görevleri görme",
            [TasksManage] = "Zamanlanmış görev oluşturma / iptal",
            [MessagesView] = "Gönderilen mesajları görme",
            [MessagesSend] = "Bilgisayarlara mesaj gönderme",
            [DiscoveryView] = "Bilgisayar Keşfi (AD) sonuçlarını görme",
            [DiscoveryExecute] = "Keşif / eşitleme başlatma",
            [DiscoveryDomains] = "AD etki alanı gruplarını yapılandırma",
            [NetworkView] = "Ağ cihazlarını, switch portlarını, ağ haritasını ve port listesini görme",
            [NetworkScan] = "Ağ taraması başlatma",
            [NetworkManage] = "Cihaz ekleme / silme, switch yönetimi (SNMP), yapılandırma yedeği, haritada elle düzeltme ve yerleşim",
            [PrintersView] = "Yazıcıları ve sayaçlarını görme",
            [PrintersScan] = "Yazıcı taraması başlatma",
            [PrintersManage] = "Yazıcı ayarını makinelere uygulama",
            [GroupsView] = "IP gruplarını ve KVKK onay gruplarını görme",
            [GroupsManage] = "IP grubu / onay grubu oluşturma, düzenleme, silme",
            [CredentialsView] = "Tarama kimlik bilgilerini görme (parolalar gösterilmez)",
            [CredentialsManage] = "Tarama kimlik bilgisi ekleme / düzenleme / silme",
            [ScanLogsView] = "Tarama kayıtlarını görme",
            [SettingsView] = "Ayarları, Hazırlık Kontrolü'nü ve Güncellemeler ekranını görme",
            [SettingsManage] = "Ayarları değiştirme, yedek alma, kurulum programı indirme",
            [UsersView] = "Panel kullanıcılarını görme",
            [UsersManage] = "Kullanıcı ekleme / düzenleme / silme, tesis kapsamı verme",
            [RolesManage] = "Rol tanımlama ve yetki atama",
            [MaintenanceChrome] = "Chrome tarayıcı temizliği",
            [MaintenanceProfiles] = "Kullanıcı profili silme",
            [DhcpAlertsView] = "DHCP alarm kayıtlarını görme",
            [AdUsersView] = "AD kullanıcılarını görme",
            [AdUsersManage] = "AD kullanıcısı düzenleme, parola sıfırlama",
            [SessionsView] = "Oturumları ve Aktif Bağlantılar ekranını görme",
            [SessionsDrop] = "Oturum düşürme, uzak bağlantıyı kesme",
            [SessionRulesView] = "Oturum kurallarını görme",
            [SessionRulesManage] = "Oturum kuralı ekleme / düzenleme / silme",
            [AutoShutdownView] = "Otomatik kapatma raporunu ve ayarlarını görme",
            [AutoShutdownManage] = "Otomatik kapatma ayarları ve elle kapatma",
            [VmwareView] = "VMware sunucu / sanal makine envanterini görme",
            [VmwareManage] = "VMware taraması başlatma",
            [WebFilterView] = "İnternet erişim kurallarını görme",
            [WebFilterManage] = "İnternet erişim kuralı ve grup yönetimi",
            [FacilitiesView] = "Tesisleri ve Tesis Özeti'ni görme",
            [FacilitiesManage] = "Tesis ekleme / düzenleme, atama kuralları, kayıt anahtarı, tesis ayarları",
            [AuditView] = "İşlem kaydını (kim, ne zaman, ne yaptı) görme",
            [TicketsView] = "Arıza / destek taleplerini ve nöbet listesini görme",
            [TicketsManage] = "Talep açma / güncelleme / kapatma, nöbet listesi düzenleme",
            [LicensesView] = "Yazılım lisanslarını görme",
            [LicensesManage] = "Yazılım lisansı ekleme / düzenleme / silme, kullanılmayan kurulumu kaldırma",
            [ProductLicenseManage] = "Talvirio lisansını görme / yükleme (terminal sayısı sınırını belirler)",
            [FilesDeploy] = "Toplu dosya dağıtımı (makinelere dosya yazar)",
            [SecurityRemediate] = "Windows güncellemesi kurdurma, Defender tarama / imza güncelleme",
            [BitLockerKeys] = "BitLocker kurtarma anahtarını görme (her görüntüleme kaydedilir)",
            [BrowserHistory] = "Tarayıcı geçmişini görme (tesiste ya da kurum genelinde açık olmalı; her görüntüleme kaydedilir)",
            [SessionsRecord] = "Uzak bağlantıda ekran kaydı başlatma / durdurma",
            [SessionsRecordView] = "Ekran kayıtlarını izleme / silme (hasta ekranı içerebilir)"
        };

        /// <summary>Default role → permission mapping. "Admin" maps to "*" and is god mode.</summary>
        public static readonly Dictionary<string, string[]> DefaultRoles = new()
        {
            ["Admin"] = new[] { All },
            // Team IT Yoneticisi / Yedek IT Yoneticisi / Operasyon Sorumlusu tiers.
            ["IT Yoneticisi"] = new[]
            {
                DashboardView, AgentsView, AgentsRemote, AgentsCommand, AgentsRestart, AgentsServices, AgentsFiles, AgentsEventlog,
                AgentsUpdate, AgentsDelete, AgentsKunye, AgentsManage, TagsView, TagsManage, AlertsView, AlertsManage,
                UsbView, UsbManage, BulkCommand, AppBlockView, AppBlockManage, MasaustuView, MasaustuManage,
                DeployView, DeployExecute, DeployManual, SoftwareView, SoftwareManage, SoftwareDeploy, SoftwareUninstall,
                TasksView, TasksManage, MessagesView, MessagesSend, DiscoveryView, DiscoveryExecute, DiscoveryDomains,
                NetworkView, NetworkScan, NetworkManage, PrintersView, PrintersScan, PrintersManage, GroupsView, GroupsManage,
                CredentialsView, CredentialsManage, ScanLogsView, SettingsView, SettingsManage, AdUsersView, AdUsersManage,
                MaintenanceChrome, MaintenanceProfiles, DhcpAlertsView, SessionsView, SessionsDrop, SessionRulesView, SessionRulesManage,
                SessionsRecord, SessionsRecordView,
                AutoShutdownView, AutoShutdownManage,
                VmwareView, VmwareManage, WebFilterView, WebFilterManage, FacilitiesView, FacilitiesManage,
                AuditView, TicketsView, TicketsManage, LicensesView, LicensesManage,
                FilesDeploy, SecurityRemediate   // yetkisiz iş yapılmasın (kurdurma / dosya). BitLockerKeys: özellikle atanır
            },
            // Duty help-desk coordinator.
            ["Helpdesk"] = new[]
            {
                DashboardView, AgentsView, AgentsRemote, AgentsEventlog, AgentsKunye, MaintenanceChrome,
                MessagesView, MessagesSend, SoftwareView, TasksView, DiscoveryView, GroupsView, PrintersView, NetworkView, ScanLogsView, AdUsersView, FacilitiesView,
                TicketsView, TicketsManage, LicensesView
            },
            // Team Yazilim Yoneticisi / Yedek Yazilim Yoneticisi tiers.
            ["Yazilim Yoneticisi"] = new[]
            {
                DashboardView, AgentsView, SoftwareView, SoftwareManage, SoftwareDeploy, SoftwareUninstall,
                TasksView, TasksManage, LicensesView, LicensesManage
            },
            // Team Ag Yoneticisi / Yedek Ag Yoneticisi tiers.
            ["Ag Yoneticisi"] = new[]
            {
                DashboardView, NetworkView, NetworkScan, NetworkManage, PrintersView, PrintersScan,
                DiscoveryView, DiscoveryExecute, GroupsView, GroupsManage, CredentialsView, CredentialsManage, ScanLogsView
            },
            // Read-only access.
            ["Izleyici"] = new[]
            {
                DashboardView, AgentsView, SoftwareView, TasksView, MessagesView, DiscoveryView, NetworkView,
                PrintersView, GroupsView, SettingsView, ScanLogsView, FacilitiesView, TicketsView, LicensesView
            },
            // Tesis Sorumlusu tiers: operate, don't administer.
            ["Tesis Sorumlusu"] = new[]
            {
                DashboardView, AgentsView, AgentsRemote, AgentsRestart, AgentsUpdate, AgentsKunye, AgentsManage,
                AgentsEventlog, FacilitiesView, TicketsView, TicketsManage, AuditView, SoftwareView,
                SoftwareDeploy, TasksView, MessagesView, MessagesSend, UsbView, UsbManage, AppBlockView, AppBlockManage, MasaustuView, MasaustuManage,
                SessionsView, AlertsView, MaintenanceChrome, PrintersView, NetworkView, ScanLogsView, LicensesView, LicensesManage,
                FilesDeploy, SecurityRemediate
            }
        };
    }

    /// <summary>
    /// Takes the database context that every method queries; nothing else is held between calls.
    /// </summary>
    public PermissionService(MerkezKontrolDbContext db) { _db = db; }

    /// <summary>
    /// Guests are answered by exact membership in the set from MisafirYetkileriAsync, with no "*"
    /// handling in this method; any other name is answered by a single query that is true when any
    /// of the active user's roles holds the key or "*". Example: a user linked to Helpdesk and
    /// Izleyici roles carrying their default permissions, asking for tickets.manage, gets true from
    /// the Helpdesk rows alone, while an unknown or inactive user gets false because the filter
    /// leaves no rows.
    /// </summary>
    public async Task<bool> HasPermissionAsync(string username, string permission)
    {
        // The guest test runs first, so a guest name never reaches the role tables here.
        if (MisafirServisi.MisafirMi(username))
        {
            // Misafir yalnız kayıtta açılan, süresi dolmamış, iptal edilmemiş yetkileri taşır.
            var yetkiler = await MisafirYetkileriAsync(username);
            return yetkiler.Contains(permission);
        }
        // The equality is translated to SQL and evaluated by the database, so its case sensitivity
        // follows the column collation rather than C# string rules.
        return await _db.AppUserRoles
            .Where(ur => ur.User.Username == username && ur.User.IsActive)
            .SelectMany(ur => ur.Role.RolePermissions)
            .AnyAsync(rp => rp.Permission == permission || rp.Permission == Permissions.All);
    }

    /// <summary>
    /// Returns the union of keys across all of the active user's roles, deduplicated in the query
    /// and again by the HashSet; an unknown or inactive user gets an empty set, and a user whose
    /// only role holds "*" gets exactly {"*"}.
    /// </summary>
    public async Task<HashSet<string>> GetPermissionsAsync(string username)
    {
        if (MisafirServisi.MisafirMi(username))
            return await MisafirYetkileriAsync(username);
        var perms = await _db.AppUserRoles
            .Where(ur => ur.User.Username == username && ur.User.IsActive)
            .SelectMany(ur => ur.Role.RolePermissions)
            .Select(rp => rp.Permission)
            .Distinct()
            .ToListAsync();
        // ToHashSet uses the default ordinal, case-sensitive comparer, whereas the empty set
        // returned on the guest path ignores case, so Contains on the result can behave
        // differently depending on which path produced it.
        return perms.ToHashSet();
    }

    /// <summary>
    /// Misafirin oluşturulurken seçilmiş yetkileri; bağlantı iptal edilmiş ya da süresi
    /// dolmuşsa boş döner. Bakılan değer her seferinde veritabanından okunur — böylece
    /// Yönetim'de yapılan değişiklik uzun süren oturumda beklemeden etki eder.
    /// </summary>
    private async Task<HashSet<string>> MisafirYetkileriAsync(string username)
    {
        // This one case-insensitive empty set is the answer for every refusal: no record number in
        // the name, no matching record, a cancelled record, or an expired one.
        var bos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When KayitNo yields null the property pattern fails, so a guest-style name without a
        // usable record number returns the empty set before any query is made.
        if (MisafirServisi.KayitNo(username) is not { } id) return bos;
        // AsNoTracking keeps the loaded record out of the context's change tracker; the lookup is
        // by primary key, so FirstOrDefaultAsync yields one record or null.
        var kayit = await _db.MisafirBaglantilari.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id);
        // The end time is exclusive: with Bitis set to 14:00, a check made at exactly 14:00 or
        // later returns the empty set, while a check at 13:59 still passes through to the stored
        // permissions.
        if (kayit is null || kayit.Iptal || kayit.Bitis <= Saat.Simdi) return bos;
        // The granted keys are whatever MisafirServisi.Yetkiler builds from the record's Izinler
        // value; this method applies no wildcard or role lookup on top of it.
        return MisafirServisi.Yetkiler(kayit.Izinler);
    }

    /// <summary>
    /// Lists role names from the active user's role links, one entry per link and without Distinct.
    /// Unlike the two permission methods it has no guest branch, so it returns only roles linked in
    /// AppUserRoles to an active user with that exact username, and an empty list otherwise.
    /// </summary>
    public async Task<List<string>> GetRolesAsync(string username)
        => await _db.AppUserRoles
            .Where(ur => ur.User.Username == username && ur.User.IsActive)
            .Select(ur => ur.Role.Name)
            .ToListAsync();
}
