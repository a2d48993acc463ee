/*
 * Serves a SignalR hub used by both agent processes and signed-in panel users, plus static helpers
 * that other services call through an IHubContext to reach panels. On connect, a connection
 * carrying the agent secret header is checked against the database and entered in the agent map
 * with an empty claimed id. A signed-in user connection records its username, client address and
 * permission set, all keyed by connection id. Those connection-keyed maps drive the later steps:
 * RequireAgent gates agent calls, the broadcast helpers choose targets by asking KapsamServisi
 * about each user's scope, and BaglantiyiKesAsync tears down viewer and file-access state
 * together. Wake-on-LAN scope is checked by resolving a MAC address to a live agent id in the
 * session manager.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;

namespace MerkezKontrol.Server.Hubs
{
    /// <summary>
    /// Ajanların ve kullanıcı panellerinin bağlandığı yönetim kanalı (SignalR).
    /// </summary>
    [AllowAnonymous]
    public sealed partial class MeshBridgeHub : Hub
    {
        private readonly AgentSessionManager _sessions;
        private readonly IAgentRepository _repository;
        private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
        private readonly ILogger<MeshBridgeHub> _logger;
        private readonly AlertCheckService _alertCheck;
        private readonly KapsamServisi _kapsam;
        private readonly MerkezKontrol.Server.Services.HesapDurumServisi _hesapDurum;
        private readonly OturumKaydiServisi _kayit;
        private readonly LisansServisi _lisans;
        private readonly IHubContext<MeshBridgeHub> _hubContext;
        private readonly AjanKomutServisi _ajanKomut;
        private readonly AjanKaldirmaServisi _ajanKaldirma;
        private readonly KvkkOnayServisi _kvkk;
        private readonly YazilimKaldirmaServisi _kaldirma;
        private readonly YazilimDegisiklikServisi _yazilimFark;

        /// <summary>Ajanlar bu başlıkla, Panel Server anahtarıyla bağlanır.</summary>
        public const string AgentSecretHeader = "X-Agent-Secret";

        /// <summary>
        /// Only stores injected services. SignalR creates a hub instance per invocation, so
        /// per-connection state is kept in the connection-keyed maps and not in these fields.
        /// </summary>
        public MeshBridgeHub(AgentSessionManager sessions, IAgentRepository repository, IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<MeshBridgeHub> logger, AlertCheckService alertCheck, KapsamServisi kapsam, OturumKaydiServisi kayit, YazilimKaldirmaServisi kaldirma, YazilimDegisiklikServisi yazilimFark, IHubContext<MeshBridgeHub> hubContext, LisansServisi lisans, KvkkOnayServisi kvkk, HesapDurumServisi hesapDurum, AjanKomutServisi ajanKomut, AjanKaldirmaServisi ajanKaldirma)
        {
            _ajanKaldirma = ajanKaldirma;
            _ajanKomut = ajanKomut;
            _hesapDurum = hesapDurum;
            _kvkk = kvkk;
            _lisans = lisans;
            _hubContext = hubContext;
            _kaldirma = kaldirma;
            _yazilimFark = yazilimFark;
            _sessions = sessions;
            _repository = repository;
            _dbFactory = dbFactory;
            _logger = logger;
            _alertCheck = alertCheck;
            _kapsam = kapsam;
            _kayit = kayit;
        }

        private const int AyniKareTazeleme = 2000;

        private const int PanoEnFazlaDosya = 25;
        /// <summary>
        /// Computed in long arithmetic; the value is 104,857,600.
        /// </summary>
        private const long PanoEnFazlaBoyut = 100L * 1024 * 1024;
        /// <summary>
        /// Equals 131,072.
        /// </summary>
        private const int PanoEnFazlaParca = 128 * 1024;

        /// <summary>
        /// Returns an empty string, not null, for an unknown connection. Callers such as
        /// DosyaErisiminiYaz can therefore store the result directly. Addresses are recorded only
        /// for signed-in user connections in OnConnectedAsync.
        /// </summary>
        internal static string BaglantiIp(string baglantiId) =>
            _connectionIps.TryGetValue(baglantiId, out var ip) ? ip : "";

        internal static string BaglantiKullanici(string baglantiId) =>
            _connectionUsers.TryGetValue(baglantiId, out var kullanici) ? kullanici : "";

        /// <summary>
        /// Prunes while it reads. Entries whose last touch is older than DosyaErisimiOmru are
        /// removed from the concurrent map, and the rest are returned. Removing during enumeration
        /// of a ConcurrentDictionary does not throw, so each call also acts as cleanup.
        /// </summary>
        internal static List<DosyaErisimi> AktifDosyaErisimleri()
        {
            var sinir = DateTimeOffset.UtcNow - DosyaErisimiOmru;
            var liste = new List<DosyaErisimi>();
            foreach (var item in _dosyaErisimleri)
            {
                if (item.Value.Son < sinir)
                    _dosyaErisimleri.TryRemove(item.Key, out _);
                else
                    liste.Add(item.Value);
            }
            return liste;
        }

        /// <summary>
        /// The key is connection id, then "|", then agent id, so one panel connection has at most
        /// one entry per agent. The first call fixes the start time, user and IP, and later calls
        /// only move Son forward. BaglantiyiKesAsync removes entries using the same key format, so
        /// the two must stay in step.
        /// </summary>
        private void DosyaErisiminiYaz(string agentId)
        {
            var connectionId = Context.ConnectionId;
            var anahtar = connectionId + "|" + agentId;
            var simdi = DateTimeOffset.UtcNow;
            _dosyaErisimleri.AddOrUpdate(
                anahtar,
                _ => new DosyaErisimi(
                    agentId,
                    connectionId,
                    BaglantiKullanici(connectionId),
                    BaglantiIp(connectionId),
                    simdi,
                    simdi),
                (_, sonDegisim) => sonDegisim with { Son = simdi });
        }

        /// <summary>
        /// Throws instead of returning a flag, so the calling hub method aborts and the client sees
        /// the message. Remaining minutes are rounded up with a floor of one: 90 seconds shows 2,
        /// 10 seconds shows 1, and zero also shows 1.
        /// </summary>
        private void KesmeEngeliKapisi(string agentId)
        {
            var kullanici = Context.User?.Identity?.Name;
            if (!BaglantiKesmeEngeli.EngelliMi(kullanici, agentId, out var kalan, out var kesen))
                return;
            _logger.LogWarning("[BAGLANTI] Kesilen kullanici yeniden baglanmaya calisti: Ajan={AgentId} Kullanici={Kullanici}", agentId, kullanici);
            throw new HubException($"Bu bilgisayara bağlantınız {kesen} tarafından kesildi. " +
                $"Yaklaşık {Math.Max(1, (int)Math.Ceiling(kalan.TotalMinutes))} dakika yeniden bağlanamazsınız.");
        }

        /// <summary>
        /// Static, so code outside the hub can cut a panel's access to an agent. It ends remote
        /// viewing if the connection is a viewer and drops any file-access entry. It notifies the
        /// panel only when at least one of those happened, and the return value reports the same.
        /// </summary>
        internal static async Task<bool> BaglantiyiKesAsync(IHubContext<MeshBridgeHub> hub, AgentSessionManager oturumlar, IAgentRepository repo, KapsamServisi kapsam, string agentId, string baglantiId, string mesaj)
        {
            var kesildi = false;
            if (oturumlar.IzleyiciMi(agentId, baglantiId))
            {
                // The history row id is captured before the viewer is removed, so the row can
                // still be closed afterwards.
                var dbId = oturumlar.GetRemoteSessionDbId(agentId, baglantiId);
                // StopScreenShare and the frame-cache release run only when the removal succeeded.
                // Send failures are swallowed so that a dropped agent link cannot stop the rest of
                // the cleanup.
                if (oturumlar.RemoveRemoteViewer(agentId, baglantiId))
                {
                    var ajanBaglantisi = oturumlar.GetConnectionId(agentId);
                    if (ajanBaglantisi != null)
                    {
                        try
                        {
                            await hub.Clients.Client(ajanBaglantisi).SendAsync("StopScreenShare", baglantiId);
                        }
                        catch
                        {
                        }
                    }
                    KareHafizasiniBirak(agentId);
                }
                // A non-positive id means there is no history row to close.
                if (dbId > 0)
                {
                    try
                    {
                        await repo.EndSessionAsync(dbId);
                    }
                    catch
                    {
                    }
                }
                // Every panel receives its own scope-filtered list of all remotely controlled
                // agents, not only the agent involved here.
                await UzakOturumlarYayinlaAsync(hub.Clients, kapsam, oturumlar.GetRemotelyControlledAgentIds());
                kesildi = true;
            }
            // Uses the same key format as DosyaErisiminiYaz.
            if (_dosyaErisimleri.TryRemove(baglantiId + "|" + agentId, out _))
                kesildi = true;
            if (kesildi)
            {
                try
                {
                    await hub.Clients.Client(baglantiId).SendAsync("BaglantiKesildi", agentId, mesaj);
                }
                catch
                {
                }
            }
            return kesildi;
        }

        /// <summary>
        /// The agent-secret check and the user check run independently, so both can apply to one
        /// connection.
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            var secret = Context.GetHttpContext()?.Request.Headers[AgentSecretHeader].ToString();
            if (!string.IsNullOrEmpty(secret))
            {
                try
                {
                    await using var secretDb = _dbFactory.CreateDbContext();
                    var (dogru, _) = await AjanAnahtarServisi.DogrulaAsync(secretDb, secret);
                    // A validated agent connection starts with an empty claimed id. While it stays
                    // empty, RequireAgent accepts any agent id from this connection.
                    if (dogru)
                        _agentConnections[Context.ConnectionId] = ""; // kimlik henuz iddia edilmedi
                    else
                    {
                        _logger.LogWarning("[AUTH] Gecersiz ajan anahtari: IP={Ip}",
                            Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "?");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[AUTH] Ajan anahtari dogrulanamadi");
                }
            }

            var username = Context.User?.Identity?.IsAuthenticated == true ? Context.User.Identity!.Name : null;
            if (!string.IsNullOrEmpty(username))
            {
                _connectionUsers[Context.ConnectionId] = username;
                // İzinli ajan kapsamı artık ilk pano isteğinde değil, bağlantının kendisinde okunur.
                // HTTP uç noktaları zaten okuyordu; SignalR istekleri ise boş önbellek nedeniyle sınırsız
                // yüzeyden cevap alabiliyordu.
                var httpContext = Context.GetHttpContext();
                if (httpContext is not null)
                {
                    _connectionIps[Context.ConnectionId] = Security.IstemciAdresi.Coz(httpContext);
                }
                try
                {
                    await using var db = _dbFactory.CreateDbContext();
                    // A guest gets permissions only while the guest record exists, is not
                    // cancelled and has a Bitis still in the future. Otherwise an empty
                    // case-insensitive set is stored, so the connection has an entry with no
                    // permissions rather than no entry.
                    if (MisafirServisi.MisafirMi(username))
                    {
                        var mid = MisafirServisi.KayitNo(username);
                        var kayit = mid is null ? null
                            : await db.MisafirBaglantilari.AsNoTracking().FirstOrDefaultAsync(m => m.Id == mid);
                        var acik = kayit is not null && !kayit.Iptal && kayit.Bitis > Saat.Simdi;
                        _connectionPermissions[Context.ConnectionId] = acik ? MisafirServisi.Yetkiler(kayit!.Izinler) : new(StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        // Takes the union of permissions across all roles of an active user. An
                        // inactive user yields an empty set, and duplicates collapse in the
                        // case-insensitive set.
                        var permissions = await db.AppUserRoles
                            .Where(ur => ur.User.Username == username && ur.User.IsActive)
                            .SelectMany(ur => ur.Role.RolePermissions)
                            .Select(rp => rp.Permission)
                            .ToListAsync();
                        _connectionPermissions[Context.ConnectionId] = permissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    }
                    // The timestamp is written only when the read succeeded. On failure, the
                    // username is already recorded, but this connection may have no permission
                    // entry.
                    _permissionsReadAt[Context.ConnectionId] = DateTimeOffset.UtcNow;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[AUTH] Hub yetkileri okunamadı: {User}", username);
                }
            }
            await base.OnConnectedAsync();
        }

        /// <summary>
        /// Ajanın bu sunucuya bağlanabilmesi için anahtarını geçerli bir Panel Server anahtarıyla doğrulamış olması gerekir.
        /// agentId verilirse, bu bağlantının kendi kimliğiyle yapıldığı da doğrulanır — açık
        /// Panel Server'dan bir başkasının kimliği adına köprü konuşmasını engeller.
        /// </summary>
        private void RequireAgent(string? agentId = null)
        {
            // A connection missing from the agent map never passed the secret-header check in
            // OnConnectedAsync.
            if (!_agentConnections.TryGetValue(Context.ConnectionId, out var bagliKimlik))
            {
                // ajan anahtarı olmadan çağırmaya çalışıyor
                var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "?";
                var kullanici = Context.User?.Identity?.Name ?? "(kimliksiz)";
                _logger.LogWarning("[AUTH] Ajan anahtari olmadan agent metodu cagrildi: IP={Ip} Kullanici={Kullanici} Conn={Conn}", ip, kullanici, Context.ConnectionId);
                throw new HubException("Ajan kimligi dogrulanamadi."); // ajan anahtarı olmadan çağrı
            }
            // The comparison ignores case. It is skipped when no id is passed or the stored id is
            // empty. Example: with stored "PC-01", a call with "pc-01" passes and a call with
            // "PC-02" throws.
            if (!string.IsNullOrEmpty(agentId) && !string.IsNullOrEmpty(bagliKimlik) && !string.Equals(agentId, bagliKimlik, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[AUTH] Ajan baska kimlik adina konusmaya calisti: Baglanti={Bagli} Iddia={Iddia} Conn={Conn}", bagliKimlik, agentId, Context.ConnectionId);
                throw new HubException("Ajan kimligi dogrulanamadi."); // ajan anahtarı kimliği uymuyor
            }
        }

        /// <summary>
        /// WOL kapsama korumasıdır. Kapsam artık istemciden geçmez, ajanın MAC'i üzerinden denetlenir:
        /// böylece ele geçen bir yönetici eli dışarıdan WOL basamaz.
        /// </summary>
        private async Task<bool> MacKapsamdaMi(string macAddress)
        {
            // A null result from IzinliAjanlarAsync means the user is unrestricted, so any MAC
            // passes. Otherwise the MAC must resolve to a live agent inside the allowed set, so a
            // MAC with no online agent is refused.
            var izinli = await _kapsam.IzinliAjanlarAsync(Context.User?.Identity?.Name);
            if (izinli is null)
                return true;
            var agentId = AjanIdMacIle(macAddress);
            if (agentId is null || !izinli.Contains(agentId))
            {
                _logger.LogWarning("[KAPSAM] Kapsam disi WOL reddedildi: Kullanici={Kullanici} MAC={Mac}",
                    Context.User?.Identity?.Name ?? "?", macAddress);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the same rule to a list. An unrestricted user gets the input back as is,
        /// including null. A restricted user gets only MACs that resolve to allowed live agents,
        /// and a null input yields an empty list. Example: of three MACs with one allowed, one is
        /// returned and "3 to 1" is logged.
        /// </summary>
        private async Task<List<string>> MacleriSuz(List<string> macler)
        {
            var izinli = await _kapsam.IzinliAjanlarAsync(Context.User?.Identity?.Name);
            if (izinli is null)
                return macler;
            var suzulmus = new List<string>();
            foreach (var mac in macler ?? new List<string>())
            {
                var agentId = AjanIdMacIle(mac);
                if (agentId != null && izinli.Contains(agentId))
                    suzulmus.Add(mac);
            }
            if ((macler?.Count ?? 0) != suzulmus.Count)
            {
                _logger.LogWarning("[KAPSAM] Toplu WOL: {Toplam} MAC'ten {Izinli} tanesi kapsamda",
                    macler?.Count ?? 0, suzulmus.Count);
            }
            return suzulmus;
        }

        /// <summary>Bir <see cref="AgentHeartbeat"/> üzerinden ajanın MAC'ine göre canlı Register kimliğini bulur.</summary>
        private string? AjanIdMacIle(string macAddress)
        {
            // Blank input returns null, which both callers treat as out of scope. Matching
            // compares MacNormallestir of both sides, and the first live agent with a matching MAC
            // wins.
            if (string.IsNullOrWhiteSpace(macAddress))
                return null;
            var hedef = MacNormallestir(macAddress);
            return _sessions.GetAll()
                .FirstOrDefault(a => !string.IsNullOrEmpty(a.MacAddress) && MacNormallestir(a.MacAddress) == hedef)
                ?.AgentId;
        }

        /// <summary>
        /// Returns a snapshot array of connection-id and username pairs, so broadcast loops can
        /// await between sends without enumerating the live map.
        /// </summary>
        internal static IReadOnlyCollection<KeyValuePair<string, string>> PanelBaglantilari() =>
            _connectionUsers.ToArray();

        /// <summary>Hub dışındaki (API, zamanlayıcı, kaldırma) ajan kademeleri için: ajanın silindiğini
        /// kapsamı ona erişebilen panellere bildirir. Panel izinleri güncel okunur.</summary>
        public static async Task AjanSilindiYayinlaAsync(IHubContext<MeshBridgeHub> hub, KapsamServisi kapsam, string agentId, int? tesisId, CancellationToken ct = default)
        {
            // Filters by site rather than by agent. A user whose site list is null (unrestricted)
            // always receives the notice; others receive it only when tesisId is set and in their
            // list. A null tesisId therefore reaches only unrestricted users.
            var hedefler = new List<string>();
            foreach (var (baglantiId, kullanici) in PanelBaglantilari())
            {
                var tesisler = await kapsam.IzinliTesislerAsync(kullanici, ct);
                if (tesisler == null || (tesisId.HasValue && tesisler.Contains(tesisId.Value)))
                    hedefler.Add(baglantiId);
            }
            if (hedefler.Count > 0)
                await hub.Clients.Clients(hedefler).SendAsync("AgentRemoved", agentId, ct);
        }

        /// <summary>
        /// Asks IzinliMiAsync once for each panel connection. It then sends a single message with
        /// the given arguments to all matching connections, and sends nothing if none match.
        /// </summary>
        internal static async Task KapsamliYayinlaAsync(IHubClients<IClientProxy> istemciler, KapsamServisi kapsam, string agentId, string metot, params object[] argumanlar)
        {
            var hedefler = new List<string>();
            foreach (var (baglantiId, kullanici) in PanelBaglantilari())
            {
                if (await kapsam.IzinliMiAsync(kullanici, agentId))
                    hedefler.Add(baglantiId);
            }
            if (hedefler.Count > 0)
                await istemciler.Clients(hedefler).SendCoreAsync(metot, argumanlar);
        }

        /// <summary>
        /// Targets the initiating user's own connections, matched ignoring case, plus connections
        /// of any user for whom SinirsizMiAsync is true. A null initiator therefore reaches only
        /// unrestricted users.
        /// </summary>
        internal static async Task BaslatanaYayinlaAsync(IHubClients<IClientProxy> istemciler, KapsamServisi kapsam, string baslatan, string metot, params object[] argumanlar)
        {
            var hedefler = new List<string>();
            foreach (var (baglantiId, kullanici) in PanelBaglantilari())
            {
                var izinli = baslatan != null && string.Equals(kullanici, baslatan, StringComparison.OrdinalIgnoreCase);
                if (!izinli)
                    izinli = await kapsam.SinirsizMiAsync(kullanici);
                if (izinli)
                    hedefler.Add(baglantiId);
            }
            if (hedefler.Count > 0)
                await istemciler.Clients(hedefler).SendCoreAsync(metot, argumanlar);
        }

        /// <summary>
        /// Grouping by username means scope filtering runs once per user, and all of that user's
        /// connections receive the same filtered list. With no panel connections, nothing is sent.
        /// </summary>
        internal static async Task AjanListesiYayinlaAsync(IHubClients<IClientProxy> istemciler, KapsamServisi kapsam, List<AgentHeartbeat> ajanlar)
        {
            foreach (var grup in PanelBaglantilari().GroupBy(b => b.Value))
            {
                var suzulmus = await kapsam.SuzAsync(grup.Key, ajanlar, a => a.AgentId);
                await istemciler.Clients(grup.Select(b => b.Key).ToList()).SendAsync("ReceiveAgentList", suzulmus);
            }
        }

        internal static async Task UzakOturumlarYayinlaAsync(IHubClients<IClientProxy> istemciler, KapsamServisi kapsam, IEnumerable<string> agentIdleri)
        {
            // The ids are materialised once because they are filtered again for every user group.
            var tumu = agentIdleri.ToList();
            foreach (var grup in PanelBaglantilari().GroupBy(b => b.Value))
            {
                var suzulmus = await kapsam.SuzAsync(grup.Key, tumu, a => a);
                await istemciler.Clients(grup.Select(b => b.Key).ToList()).SendAsync("RemoteSessionChanged", suzulmus);
            }
        }

        /// <summary>
        /// Instance counterpart of KapsamliYayinlaAsync that sends a single payload object. It
        /// enumerates the live user map directly and logs failures instead of throwing, so a
        /// broadcast error does not fail the calling hub method.
        /// </summary>
        private async Task AdminlereYayinla(string metot, string agentId, object veri)
        {
            try
            {
                var hedefler = new List<string>();
                foreach (var (connectionId, kullanici) in _connectionUsers)
                {
                    if (await _kapsam.IzinliMiAsync(kullanici, agentId))
                        hedefler.Add(connectionId);
                }
                if (hedefler.Count > 0)
                    await Clients.Clients(hedefler).SendAsync(metot, veri);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[KAPSAM] Panel yayini yapilamadi: {Metot}", metot);
            }
        }
    }
}
