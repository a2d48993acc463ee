/*
 * Collects host and virtual machine inventory from a VMware source and upserts it into the
 * HostSystem and VM tables of a database context, using one of three read-only protocols picked
 * per target: a SOAP session against /sdk, the vCenter REST API, or SNMP queries through the
 * injected SNMP service. Every path matches existing rows by the pair (Source, MoRef), creates a
 * row when none exists, refreshes its fields and LastSeen, and then sets each host's VmCount. Each
 * scan opens its own database context from the factory and returns a tuple of success flag,
 * Turkish message and host and VM counts. Errors are logged and folded into that tuple rather than
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using System.Text;
using System.Text.Json;

namespace MerkezKontrol.Server.Services;

/// <summary>vSphere inventory taraması — vCenter REST API veya ESXi salt-okunur SOAP (SDK).</summary>
public sealed class VmwareScanService
{
    /// <summary>
    /// Every scan creates and disposes its own context from this factory, so scans never share
    /// change tracking.
    /// </summary>
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly ILogger<VmwareScanService> _logger;
    /// <summary>
    /// Only the SNMP path uses this service, for single GET and table WALK requests.
    /// </summary>
    private readonly ISnmpScanService _snmp;

    public VmwareScanService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, ILogger<VmwareScanService> logger, ISnmpScanService snmp)
    {
        _dbFactory = dbFactory;
        _logger = logger;
        _snmp = snmp;
    }

    /// <summary>true ise TLS sertifikasi dogrulanir; false (varsayilan) self-signed/ic CA reddedilmez.</summary>
    public static bool SertifikaDogrula { get; set; }

    /// <summary>
    /// Called on every handler before its HttpClient is built. When the static SertifikaDogrula
    /// flag is false it installs a callback that returns true for any certificate; when true the
    /// handler keeps its default validation. The flag is static, so changing it affects every
    /// client created afterwards by any instance.
    /// </summary>
    private static void SertifikaPolitikasiUygula(HttpClientHandler handler)
    {
        if (!SertifikaDogrula)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
    }

    /// <summary>
    /// Dispatches on the target's Method string: "snmp" and "soap" pick their scans, and any other
    /// value, null included, falls through to the REST scan.
    /// </summary>
    public Task<(bool Ok, string Message, int Hosts, int Vms)> ScanTargetAsync(VmwareTargetEntity t) =>
        t.Method switch
        {
            "snmp" => ScanSnmpAsync(t.Source, t.SnmpCommunity),
            "soap" => ScanSoapAsync(t.Source, t.Username, t.Password),
            _ => ScanAsync(t.Source, t.Username, t.Password),
        };

    /// <summary>
    /// Runs three SOAP calls in order on one client: RetrieveServiceContent to learn object
    /// references, Login to open a session, then one RetrieveProperties that returns every host and
    /// VM reachable from the root folder.
    /// </summary>
    public async Task<(bool Ok, string Message, int Hosts, int Vms)> ScanSoapAsync(string source, string username, string password)
    {
        source = source.Trim();
        // The cookie container carries the session cookie set by Login into the later
        // RetrieveProperties call; without it the inventory request would run outside the
        // logged-in session.
        using var handler = new HttpClientHandler { UseCookies = true, CookieContainer = new System.Net.CookieContainer() };
        SertifikaPolitikasiUygula(handler);
        using var client = new HttpClient(handler) { BaseAddress = new Uri($"https://{source}/sdk"), Timeout = TimeSpan.FromSeconds(90) };

        try
        {
            // propertyCollector/rootFolder icin once ServiceInstance okunur
            const string ri = "<RetrieveServiceContent xmlns=\"urn:vim25\"><_this type=\"ServiceInstance\">ServiceInstance</_this></RetrieveServiceContent>";
            // A null result means the request failed at the network level or the reply was not
            // parseable XML.
            var riDoc = await SoapAsync(client, ri);
            if (riDoc == null)
                return (false, "SOAP bağlantısı kurulamadı (adres/sertifika/erişim).", 0, 0);
            // If the service content lacks an element, fixed fallback reference names are used for
            // the property collector, root folder and session manager.
            var pc = FindVal(riDoc, "propertyCollector") ?? "ha-property-collector";
            var root = FindVal(riDoc, "rootFolder") ?? "ha-folder-root";
            var sessMgr = FindVal(riDoc, "sessionManager") ?? "ha-sessionmgr";

            var loginDoc = await SoapAsync(client, $"<Login xmlns=\"urn:vim25\"><_this type=\"SessionManager\">{sessMgr}</_this><userName>{Esc(username)}</userName><password>{Esc(password)}</password></Login>");
            // SoapAsync parses the reply whatever its HTTP status, so a failed login comes back as
            // a document containing a Fault element, which is why that element is checked here.
            if (loginDoc == null || FindElem(loginDoc, "Fault") != null)
                return (false, "Kimlik doğrulama başarısız (kullanıcı/şifre).", 0, 0);

            // A fault reply to this call still parses and simply holds no returnval elements, so
            // the loop below then records zero hosts and VMs.
            var rp = BuildRetrievePropertiesBody(pc, root);
            var invDoc = await SoapAsync(client, rp);
            if (invDoc == null)
                return (false, "Envanter alınamadı.", 0, 0);

            await using var db = await _dbFactory.CreateDbContextAsync();
            int hosts = 0, vms = 0;
            // Maps host reference text to host name so VM rows can name their host. It is filled
            // while looping, so a VM only finds hosts whose returnval came earlier in the same
            // reply.
            var hostNames = new Dictionary<string, string>(); // moRef → name
            // Matches by local name only, which ignores the urn:vim25 namespace on the reply
            // elements.
            foreach (var ret in invDoc.Descendants().Where(e => e.Name.LocalName == "returnval"))
            {
                var obj = ret.Elements().FirstOrDefault(e => e.Name.LocalName == "obj");
                var type = obj?.Attribute("type")?.Value ?? "";
                var moref = obj?.Value ?? "";
                var props = ReadPropSet(ret);

                if (type == "HostSystem")
                {
                    var host = await db.VmwareHosts.FirstOrDefaultAsync(x => x.Source == source && x.MoRef == moref) ?? new VmwareHostEntity { Source = source, MoRef = moref };
                    host.Name = props.GetValueOrDefault("name", moref);
                    hostNames[moref] = host.Name;
                    host.Model = props.GetValueOrDefault("summary.hardware.model", "");
                    var vendor = props.GetValueOrDefault("summary.hardware.vendor", "");
                    // Vendor is put before the model when present, e.g. vendor "Dell Inc." and
                    // model "R740" give "Dell Inc. R740".
                    if (!string.IsNullOrEmpty(vendor)) host.Model = $"{vendor} {host.Model}".Trim();
                    // The full product name is preferred; the bare version is used only when
                    // fullName is absent.
                    host.Version = props.GetValueOrDefault("config.product.fullName", props.GetValueOrDefault("config.product.version", ""));
                    host.CpuCount = ParseInt(props.GetValueOrDefault("summary.hardware.numCpuCores", "0"));
                    // memorySize arrives in bytes and is divided by 1048576, e.g. 34359738368
                    // becomes 32768 MB.
                    host.MemoryMB = ParseLong(props.GetValueOrDefault("summary.hardware.memorySize", "0")) / (1024 * 1024);
                    // These defaults apply only when the property is missing from the reply.
                    host.ConnectionState = props.GetValueOrDefault("summary.runtime.connectionState", "CONNECTED");
                    host.PowerState = props.GetValueOrDefault("summary.runtime.powerState", "POWERED_ON");
                    host.LastSeen = DateTimeOffset.UtcNow;
                    if (host.Id == 0) db.VmwareHosts.Add(host);
                    hosts++;
                }
                else if (type == "VirtualMachine")
                {
                    var vm = await db.VmwareVms.FirstOrDefaultAsync(x => x.Source == source && x.MoRef == moref) ?? new VmwareVmEntity { Source = source, MoRef = moref };
                    vm.Name = props.GetValueOrDefault("name", moref);
                    vm.GuestOs = props.GetValueOrDefault("summary.config.guestFullName", "");
                    vm.CpuCount = ParseInt(props.GetValueOrDefault("summary.config.numCpu", "0"));
                    vm.MemoryMB = ParseLong(props.GetValueOrDefault("summary.config.memorySizeMB", "0"));
                    vm.IpAddress = props.GetValueOrDefault("guest.ipAddress", "");
                    vm.ToolsStatus = props.GetValueOrDefault("guest.toolsStatus", "");
                    vm.Uuid = props.GetValueOrDefault("summary.config.uuid", "");
                    // Lower-cased for substring tests: "poweredOn" contains "on" and becomes
                    // POWERED_ON, "suspended" contains "susp" and becomes SUSPENDED, and anything
                    // else, "poweredOff" included, becomes POWERED_OFF.
                    var st = props.GetValueOrDefault("summary.runtime.powerState", "").ToLowerInvariant();
                    vm.PowerState = st.Contains("on") ? "POWERED_ON" : (st.Contains("susp") ? "SUSPENDED" : "POWERED_OFF");
                    // runtime.host's value is the host reference text, which is looked up in
                    // hostNames; an unknown or missing host gives "".
                    vm.HostName = hostNames.GetValueOrDefault(props.GetValueOrDefault("runtime.host", ""), "");
                    vm.LastSeen = DateTimeOffset.UtcNow;
                    if (vm.Id == 0) db.VmwareVms.Add(vm);
                    vms++;
                }
            }
            // Saved first because the count query below reads the database and would not see rows
            // still pending in the change tracker.
            await db.SaveChangesAsync();
            // host basina vmCount
            var counts = await db.VmwareVms.Where(v => v.Source == source && v.HostName != "").GroupBy(v => v.HostName)
                .Select(g => new { g.Key, C = g.Count() }).ToListAsync();
            var hs = await db.VmwareHosts.Where(h => h.Source == source).ToListAsync();
            // Counts are matched to hosts by name; a host with no matching group gets 0.
            foreach (var he in hs) he.VmCount = counts.FirstOrDefault(c => c.Key == he.Name)?.C ?? 0;
            await db.SaveChangesAsync();
            _logger.LogInformation("VMware SOAP tarama: {Src} → {Hosts} host, {Vms} VM", source, hosts, vms);
            return (true, $"{hosts} host, {vms} VM bulundu (SOAP).", hosts, vms);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VMware SOAP tarama hatası: {Src}", source);
            // The exception is passed through the shared translator to get a Turkish message.
            return (false, $"SOAP hata: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", 0, 0);
        }
    }

    // ---- SOAP yardimcilari ----

    private static async Task<System.Xml.Linq.XDocument?> SoapAsync(HttpClient client, string inner)
    {
        // Wraps the body in a SOAP 1.1 envelope; the xsi prefix is declared here because the
        // traversal specs use xsi:type.
        var env = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" + inner + "</soap:Body></soap:Envelope>";
        try
        {
            using var content = new StringContent(env, Encoding.UTF8, "text/xml");
            using var req = new HttpRequestMessage(HttpMethod.Post, "") { Content = content };
            // Header is added without validation so the quoted urn:vim25 value is sent exactly as
            // written.
            req.Headers.TryAddWithoutValidation("SOAPAction", "\"urn:vim25\"");
            using var resp = await client.SendAsync(req);
            var txt = await resp.Content.ReadAsStringAsync();
            // The status code is not checked, so SOAP faults returned with error statuses still
            // parse and reach the caller; any exception, from the network or the parser, yields
            // null.
            return System.Xml.Linq.XDocument.Parse(txt);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the body for one RetrieveProperties call. The object set starts at the root folder
    /// and the traversal specs form a named graph: a selectSet holding only a name refers to
    /// another spec, which lets visitFolders and rpToRp recurse into nested folders and resource
    /// pools. The two propSets ask only for the property paths that ScanSoapAsync later reads by
    /// name.
    /// </summary>
    private static string BuildRetrievePropertiesBody(string pc, string root)
    {
        // summary propulari: VM ve Host ozetleri named property olarak gelir
        var specs = "<selectSet xsi:type=\"TraversalSpec\"><name>visitFolders</name><type>Folder</type><path>childEntity</path><skip>false</skip>"
            + "<selectSet><name>visitFolders</name></selectSet><selectSet><name>dcToHf</name></selectSet><selectSet><name>dcToVmf</name></selectSet>"
            + "<selectSet><name>crToH</name></selectSet><selectSet><name>crToRp</name></selectSet><selectSet><name>HToVm</name></selectSet><selectSet><name>rpToVm</name></selectSet></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>dcToVmf</name><type>Datacenter</type><path>vmFolder</path><skip>false</skip><selectSet><name>visitFolders</name></selectSet></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>dcToHf</name><type>Datacenter</type><path>hostFolder</path><skip>false</skip><selectSet><name>visitFolders</name></selectSet></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>crToH</name><type>ComputeResource</type><path>host</path><skip>false</skip></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>crToRp</name><type>ComputeResource</type><path>resourcePool</path><skip>false</skip><selectSet><name>rpToRp</name></selectSet><selectSet><name>rpToVm</name></selectSet></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>rpToRp</name><type>ResourcePool</type><path>resourcePool</path><skip>false</skip><selectSet><name>rpToRp</name></selectSet><selectSet><name>rpToVm</name></selectSet></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>rpToVm</name><type>ResourcePool</type><path>vm</path><skip>false</skip></selectSet>"
            + "<selectSet xsi:type=\"TraversalSpec\"><name>HToVm</name><type>HostSystem</type><path>vm</path><skip>false</skip><selectSet><name>visitFolders</name></selectSet></selectSet>";
        // These path strings must match the keys read from the property dictionary in the
        // VirtualMachine branch, or those fields fall back to defaults.
        var propsVm = "<propSet><type>VirtualMachine</type><pathSet>name</pathSet><pathSet>summary.config.guestFullName</pathSet><pathSet>summary.config.numCpu</pathSet><pathSet>summary.config.memorySizeMB</pathSet><pathSet>summary.config.uuid</pathSet><pathSet>summary.runtime.powerState</pathSet><pathSet>runtime.host</pathSet><pathSet>guest.ipAddress</pathSet><pathSet>guest.toolsStatus</pathSet></propSet>";
        // These path strings must match the keys read in the HostSystem branch.
        var propsHost = "<propSet><type>HostSystem</type><pathSet>name</pathSet><pathSet>summary.hardware.model</pathSet><pathSet>summary.hardware.vendor</pathSet><pathSet>summary.hardware.memorySize</pathSet><pathSet>summary.hardware.numCpuCores</pathSet><pathSet>config.product.fullName</pathSet><pathSet>config.product.version</pathSet><pathSet>summary.runtime.connectionState</pathSet><pathSet>summary.runtime.powerState</pathSet></propSet>";
        return "<RetrieveProperties xmlns=\"urn:vim25\"><_this type=\"PropertyCollector\">" + pc + "</_this><specSet>" + propsVm + propsHost +
            "<objectSet><obj type=\"Folder\">" + root + "</obj><skip>false</skip>" + specs + "</objectSet></specSet></RetrieveProperties>";
    }

    /// <summary>propSet icindeki name/val ciftlerini sozluge cevirir.</summary>
    private static Dictionary<string, string> ReadPropSet(System.Xml.Linq.XElement returnval)
    {
        // Each propSet holds one name and one val; a repeated name keeps the last val, and a
        // propSet without a name is skipped.
        var d = new Dictionary<string, string>();
        foreach (var ps in returnval.Elements().Where(e => e.Name.LocalName == "propSet"))
        {
            var name = ps.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value ?? "";
            // Value concatenates all text under val, so a managed object reference yields its
            // reference text.
            var val = ps.Elements().FirstOrDefault(e => e.Name.LocalName == "val")?.Value ?? "";
            if (!string.IsNullOrEmpty(name)) d[name] = val;
        }
        return d;
    }

    /// <summary>
    /// Returns the text of the first element with that local name anywhere in the document, or null
    /// if none exists.
    /// </summary>
    private static string? FindVal(System.Xml.Linq.XDocument doc, string localName) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    private static System.Xml.Linq.XElement? FindElem(System.Xml.Linq.XDocument doc, string localName) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// XML-escapes the credentials before they are spliced into the Login body, so characters such
    /// as &lt; or &amp; do not break the markup.
    /// </summary>
    private static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";
    /// <summary>
    /// Unparsable or empty text gives 0, e.g. "abc" becomes 0.
    /// </summary>
    private static int ParseInt(string s) => int.TryParse(s, out var v) ? v : 0;
    private static long ParseLong(string s) => long.TryParse(s, out var v) ? v : 0;

    // ---- SNMP (salt-okunur; sadece etkinlestirilmis host'larda. Modern ESXi'de tam MIB yok — yine deneriz) ----

    public async Task<(bool Ok, string Message, int Hosts, int Vms)> ScanSnmpAsync(string source, string community)
    {
        // Queries one host directly, stores it under the fixed MoRef "snmp", then walks VM tables
        // whose rows share an index across the walks.
        source = source.Trim();
        await using var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            var sysName = await _snmp.SnmpGetAsync(source, community, "1.3.6.1.2.1.1.5.0");
            var version = await _snmp.SnmpGetAsync(source, community, "1.3.6.1.4.1.6876.1.1.0");
            var descr = await _snmp.SnmpGetAsync(source, community, "1.3.6.1.2.1.1.1.0");
            // Fails only when both sysName and descr are empty; a missing version alone is
            // tolerated.
            if (string.IsNullOrEmpty(sysName) && string.IsNullOrEmpty(descr))
                return (false, "SNMP yanıtı yok (SNMP kapalı, community yanlış veya erişilemiyor).", 0, 0);

            // The source address stands in for the name when sysName is empty.
            var hostName = string.IsNullOrEmpty(sysName) ? source : sysName;
            var host = await db.VmwareHosts.FirstOrDefaultAsync(h => h.Source == source && h.MoRef == "snmp") ?? new VmwareHostEntity { Source = source, MoRef = "snmp" };
            host.Name = hostName; host.ConnectionState = "CONNECTED"; host.PowerState = "POWERED_ON";
            // Without a version value the description is used, cut to its first 60 characters.
            host.Version = string.IsNullOrEmpty(version) ? (descr.Length > 60 ? descr[..60] : descr) : version;
            host.LastSeen = DateTimeOffset.UtcNow;
            if (host.Id == 0) db.VmwareHosts.Add(host);

            // Deneysel VM tablosu: ad/guest/mem/state/cpu indeksli. Yoksa sessiz kalir.
            var names = await _snmp.SnmpWalkAsync(source, community, "1.3.6.1.4.1.6876.2.1.1.2");
            var guest = await _snmp.SnmpWalkAsync(source, community, "1.3.6.1.4.1.6876.2.1.1.4");
            var mem = await _snmp.SnmpWalkAsync(source, community, "1.3.6.1.4.1.6876.2.1.1.5");
            var state = await _snmp.SnmpWalkAsync(source, community, "1.3.6.1.4.1.6876.2.1.1.6");
            var cpus = await _snmp.SnmpWalkAsync(source, community, "1.3.6.1.4.1.6876.2.1.1.7");
            var vmCount = 0;
            foreach (var (idx, name) in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The VM MoRef is built from the row index, e.g. index 5 gives "snmp-vm-5", so the
                // same row maps to the same record across scans.
                var vm = await db.VmwareVms.FirstOrDefaultAsync(v => v.Source == source && v.MoRef == "snmp-vm-" + idx) ?? new VmwareVmEntity { Source = source, MoRef = "snmp-vm-" + idx };
                vm.Name = name; vm.HostName = hostName;
                vm.GuestOs = guest.GetValueOrDefault(idx, "");
                vm.MemoryMB = long.TryParse(mem.GetValueOrDefault(idx, "0"), out var m) ? m : 0;
                vm.CpuCount = int.TryParse(cpus.GetValueOrDefault(idx, "0"), out var c) ? c : 0;
                var st = state.GetValueOrDefault(idx, "").ToLowerInvariant();
                // Same lower-case substring tests as the SOAP path, but the suspended test looks
                // for "suspend".
                vm.PowerState = st.Contains("on") ? "POWERED_ON" : (st.Contains("suspend") ? "SUSPENDED" : "POWERED_OFF");
                vm.LastSeen = DateTimeOffset.UtcNow;
                if (vm.Id == 0) db.VmwareVms.Add(vm);
                vmCount++;
            }
            // Set directly from this scan's loop instead of a database count.
            host.VmCount = vmCount;
            await db.SaveChangesAsync();
            _logger.LogInformation("VMware SNMP tarama: {Src} → host={Host}, {Vms} VM", source, hostName, vmCount);
            var bos = vmCount == 0 ? " (VM listesi boş — modern ESXi'de SNMP vminfo MIB kaldırılmış olabilir)" : "";
            // Host count is reported as 1 since this path stores exactly one host per source.
            return (true, $"Host bulundu, {vmCount} VM{bos}.", 1, vmCount);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VMware SNMP tarama hatası: {Src}", source);
            return (false, "SNMP hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex), 0, 0);
        }
    }

    /// <summary>
    /// Creates a client without a cookie container; REST calls authenticate through a session
    /// header instead.
    /// </summary>
    private static HttpClient CreateClient(string host)
    {
        var handler = new HttpClientHandler();
        SertifikaPolitikasiUygula(handler);
        return new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{host.Trim()}"),
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    /// <summary>vCenter REST API ile host + VM envanteri (salt-okunur).</summary>
    public async Task<(bool Ok, string Message, int Hosts, int Vms)> ScanAsync(string source, string username, string password)
    {
        // Runs in three phases, each with its own error handling: hosts, then VMs, then per-host
        // counts. A failed host phase is only logged, so the VM phase still runs with whatever
        // host names were gathered.
        source = source.Trim();
        using var client = CreateClient(source);
        var token = await AuthenticateAsync(client, username, password);
        if (token is null)
            return (false, "Kimlik doğrulama başarısız (kullanıcı/şifre/adres veya API erişimi).", 0, 0);
        // Every later request on this client carries the session token in this header.
        client.DefaultRequestHeaders.Add("vmware-api-session-id", token);

        int hosts = 0, vms = 0;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var hostNames = new Dictionary<string, string>();
        try
        {
            // GetArrayAsync tries the newer /api path first and the legacy /rest path second, and
            // gives an empty list when both fail, so a failed listing records zero hosts instead
            // of throwing.
            var hostList = await GetArrayAsync(client, "/api/vcenter/host", "/rest/vcenter/host");
            foreach (var e in hostList)
            {
                var moref = Str(e, "host");
                var name = Str(e, "name");
                if (!string.IsNullOrEmpty(moref)) hostNames[moref] = name;
                // A host without a reference still gets stored, with an empty MoRef.
                var host = await db.VmwareHosts.FirstOrDefaultAsync(x => x.Source == source && x.MoRef == moref) ?? new VmwareHostEntity { Source = source, MoRef = moref };
                host.Name = name;
                host.ConnectionState = Str(e, "connection_state");
                host.PowerState = Str(e, "power_state");
                host.LastSeen = DateTimeOffset.UtcNow;
                if (host.Id == 0) db.VmwareHosts.Add(host);
                hosts++;
            }
            // Saving here keeps the host rows even if the VM phase fails later.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VMware host listesi alınamadı: {Src}", source);
        }

        try
        {
            var vmList = await GetArrayAsync(client, "/api/vcenter/vm", "/rest/vcenter/vm");
            // Host→VM map'i — yoksa HostName bos kalir.
            var vmHostMap = await BuildVmHostMapAsync(client, hostNames);
            foreach (var e in vmList)
            {
                var moref = Str(e, "vm");
                // VMs without a reference are skipped and not counted.
                if (string.IsNullOrEmpty(moref)) continue;
                var vm = await db.VmwareVms.FirstOrDefaultAsync(x => x.Source == source && x.MoRef == moref) ?? new VmwareVmEntity { Source = source, MoRef = moref };
                vm.Name = Str(e, "name");
                vm.PowerState = Str(e, "power_state");
                vm.CpuCount = Int(e, "cpu_count");
                vm.MemoryMB = Long(e, "memory_size_MiB");
                vm.HostName = vmHostMap.GetValueOrDefault(moref, "");
                vm.LastSeen = DateTimeOffset.UtcNow;

                // Guest identity is requested only for running VMs; a failure leaves the IP and
                // guest OS fields as they were.
                if (vm.PowerState == "POWERED_ON")
                {
                    try
                    {
                        var guest = await GetObjectAsync(client, $"/api/vcenter/vm/{moref}/guest/identity", $"/rest/vcenter/vm/{moref}/guest/identity");
                        if (guest is not null)
                        {
                            vm.IpAddress = Str(guest.Value, "ip_address");
                            // The OS text is read from full_name.default_message; when absent, the
                            // guest "name" field is used only if GuestOs is still empty.
                            var os = guest.Value.TryGetProperty("full_name", out var fn) && fn.TryGetProperty("default_message", out var fd) ? fd.GetString() ?? "" : "";
                            if (!string.IsNullOrEmpty(os)) vm.GuestOs = os;
                            if (string.IsNullOrEmpty(vm.GuestOs)) vm.GuestOs = Str(guest.Value, "name");
                        }
                    }
                    catch { /* guest identity yok — atla */ }
                }
                if (vm.Id == 0) db.VmwareVms.Add(vm);
                vms++;
            }
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VMware VM listesi alınamadı: {Src}", source);
            // Success is reported only if at least one host was stored in the first phase.
            return (hosts > 0, $"Host: {hosts}, VM alınamadı: {MerkezKontrol.Shared.HataCevirici.Turkce(ex)}", hosts, vms);
        }

        // Host basina vm_count
        try
        {
            // Unlike the SOAP path, VMs with an empty host name form their own group here.
            var counts = await db.VmwareVms.Where(v => v.Source == source)
                .GroupBy(v => v.HostName).Select(g => new { HostName = g.Key, Count = g.Count() }).ToListAsync();
            var hostList = await db.VmwareHosts.Where(h => h.Source == source).ToListAsync();
            foreach (var host in hostList)
                host.VmCount = counts.FirstOrDefault(c => c.HostName == host.Name)?.Count ?? 0;
            await db.SaveChangesAsync();
        }
        catch { /* ozet sayi opsiyonel */ }

        _logger.LogInformation("VMware tarama tamam: {Src} → {Hosts} host, {Vms} VM", source, hosts, vms);
        return (true, $"{hosts} host, {vms} VM bulundu.", hosts, vms);
    }

    /// <summary>host MoRef → host adi icin vCenter'in host-altindaki VM listesini sorgular; VirtualMachine.HostName doldurmaya yarar.</summary>
    private async Task<Dictionary<string, string>> BuildVmHostMapAsync(HttpClient client, Dictionary<string, string> hostNames)
    {
        // Maps VM reference to host name; if a VM is listed under two hosts, the last host
        // processed wins.
        var map = new Dictionary<string, string>();
        foreach (var (moref, hostName) in hostNames)
        {
            try
            {
                // Both filter syntaxes are tried, the newer query form first. Since GetArrayAsync
                // returns an empty list on failure, an unsupported filter leaves those VMs
                // unmapped.
                var vms = await GetArrayAsync(client, $"/api/vcenter/vm?hosts={moref}", $"/rest/vcenter/vm?filter.hosts={moref}");
                foreach (var v in vms)
                {
                    var vmMoRef = Str(v, "vm");
                    if (!string.IsNullOrEmpty(vmMoRef)) map[vmMoRef] = hostName;
                }
            }
            catch
            {
                // filtre desteklenmeyen surum — atla (sonraki host denenir)
            }
        }
        return map;
    }

    /// <summary>vCenter 7+: /api/session (POST) ; eski surum: /rest/com/vmware/cis/session (POST). Basic auth.</summary>
    private static async Task<string?> AuthenticateAsync(HttpClient client, string user, string pass)
    {
        // Encodes "user:pass" in Base64 for HTTP Basic authentication on each attempt.
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{pass}"));
        // Tries the newer session endpoint first and the legacy one second; the first success
        // status ends the loop.
        foreach (var path in new[] { "/api/session", "/rest/com/vmware/cis/session" })
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, path);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                using var resp = await client.SendAsync(req);
                if (!resp.IsSuccessStatusCode) continue;
                var txt = (await resp.Content.ReadAsStringAsync()).Trim();
                if (txt.StartsWith("{"))
                {
                    using var doc = JsonDocument.Parse(txt);
                    // A legacy reply is an object whose value holds the token; an object without
                    // value falls through and its whole text is returned.
                    if (doc.RootElement.TryGetProperty("value", out var v)) return v.GetString();
                }
                // A newer reply is a bare JSON string, so the quotes are stripped, e.g. "abc123"
                // with quotes becomes abc123.
                return txt.Trim('"');
            }
            catch
            {
                // endpoint yok/erisilemedi — sonraki surumu dene
            }
        }
        // Null tells the caller that neither endpoint accepted the credentials.
        return null;
    }

    /// <summary>vCenter REST uclari ya {value:[...]} ya da düz dizi döndürür.</summary>
    private static async Task<List<JsonElement>> GetArrayAsync(HttpClient client, params string[] paths)
    {
        // Accepts either a bare array or an object wrapping one under value, e.g. {"value":[a,b]}
        // and [a,b] both yield two elements; any other shape yields an empty list.
        var raw = await GetObjectAsync(client, paths);
        var list = new List<JsonElement>();
        if (raw is { } r)
        {
            JsonElement arr = r.ValueKind == JsonValueKind.Array ? r :
                (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("value", out var v) ? v : default);
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray()) list.Add(e);
        }
        return list;
    }

    /// <summary>Verilen REST path'leri ardarda dener; ilk başarılı JSON yanıtını döner (ya da null).</summary>
    private static async Task<JsonElement?> GetObjectAsync(HttpClient client, params string[] paths)
    {
        // Tries paths in order and returns the first reply with a success status that parses as
        // JSON; HTTP errors, network errors and invalid JSON move on to the next path.
        foreach (var p in paths)
        {
            try
            {
                using var resp = await client.GetAsync(p);
                if (!resp.IsSuccessStatusCode) continue;
                var txt = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(txt);
                // Cloned because the JsonDocument is disposed when this scope exits; the clone
                // stays valid afterwards.
                return doc.RootElement.Clone();
            }
            catch
            {
                // sonraki path'i dene
            }
        }
        return null;
    }

    /// <summary>
    /// Non-string values come back as their raw JSON text, and a non-object or missing property
    /// gives "".
    /// </summary>
    private static string Str(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    /// <summary>
    /// Expects an object; a value that is missing or not a 32-bit integer, such as 4.5 or "4",
    /// gives 0.
    /// </summary>
    private static int Int(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// Same rule as Int for 64-bit values, used for memory sizes in MiB.
    /// </summary>
    private static long Long(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.TryGetInt64(out var l) ? l : 0;
}
