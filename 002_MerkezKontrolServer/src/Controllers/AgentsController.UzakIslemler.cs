/*
 * Builds parts of the agent settings JSON: the facility code, pinned certificate thumbprints and
 * the root CA certificate. It checks server URLs and host names before they reach command lines,
 * and it sends Wake-on-LAN magic packets over UDP. It also restarts the agent service on remote
 * machines through sc.exe and sends uninstall commands over the SignalR hub. Each endpoint carries
 * a RequirePermission attribute, and the Wake-on-LAN endpoints also filter MAC addresses through
 * the scope service before sending. The two certificate helpers build the chain with the same
 * policy and fall back to an empty string on any failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.Sqlite;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using MerkezKontrol.Server;
using System.Diagnostics;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    /// <summary>
    /// Temizlenmiş tesis kodunu agent ayar JSON'una alan olarak ekler; boşsa hiçbir şey eklenmez.
    /// </summary>
    internal static string TesisJson(string tesis)
    {
        var t = TesisKoduTemizle(tesis);
        // The fragment starts with a comma and newline so it can be appended after an existing
        // property. For example, if the cleaned code is ABC, the result is ,\n    "Tesis": "ABC".
        return string.IsNullOrEmpty(t) ? "" : ",\n    \"Tesis\": \"" + t + "\"";
    }

    /// <summary>
    /// İstemci sertifikası SABİTLEME parmak izi — agent ayar JSON'una eklenir.
    /// Boşsa üretilmez (geriye uyum).
    /// </summary>
    internal static string ParmakIziJson(string parmak)
        => string.IsNullOrEmpty(parmak) ? "" : ",\n    \"CertificateThumbprint\": \"" + parmak + "\"";

    /// <summary>
    /// Sunucu sertifikasından agent'ın sabitleyeceği parmak izi(leri). Tünel yayınında,
    /// sertifika yoksa ya da zincir kurulamazsa boş.
    /// </summary>
    internal static string OtomatikParmakIzi(ServerCertificateResolver cozucu, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // In tunnel publishing mode no thumbprint is produced, so the agent gets no pinning value.
        if (config.GetValue<bool>("Yayin:Tunel")) return "";
        var leaf = cozucu?.Current;
        if (leaf is null) return "";
        try
        {
            using var chain = new X509Chain();
            // Revocation is not checked and AllFlags ignores verification errors, so Build still
            // fills ChainElements for untrusted or self-signed certificates. Its boolean result is
            // not used; only the elements are read.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(leaf);
            if (chain.ChainElements.Count > 0)
            {
                // Tesisin kendi kök CA'sıyla imzalanmışsa kökün parmak izi de listeye ekleniyor.
                var kok = chain.ChainElements[^1].Certificate;
                // The last chain element is the top of the chain. When its subject names one of
                // the two recognised root CAs, the root and the leaf are pinned together as a
                // comma-separated pair such as ROOTTP,LEAFTP. If the leaf is itself that root,
                // only one thumbprint is returned, so the list has no duplicate.
                if (kok.Subject.Contains("Talvirio Kok CA", StringComparison.OrdinalIgnoreCase)
                    || kok.Subject.Contains("MerkezKontrol Kok CA", StringComparison.OrdinalIgnoreCase))
                    return string.Equals(kok.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase)
                        ? kok.Thumbprint
                        : kok.Thumbprint + "," + leaf.Thumbprint;
            }
            // Kendinden imzalı sertifikada sabitleme sertifikanın kendi parmak iziyle yapılır.
            if (string.Equals(leaf.Subject, leaf.Issuer, StringComparison.OrdinalIgnoreCase))
                return leaf.Thumbprint;
            // A leaf issued by any other CA gets no pinning, and the agent receives an empty
            // value.
            return "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Sunucu sertifikası tesisin kendi kök CA'sıyla imzalanmışsa o kök sertifikanın
    /// Base64 hali; aksi halde boş.
    /// </summary>
    internal static string KokSertifikaBase64(ServerCertificateResolver cozucu, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        if (config.GetValue<bool>("Yayin:Tunel")) return "";
        var leaf = cozucu?.Current;
        if (leaf is null) return "";
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(leaf);
            if (chain.ChainElements.Count < 2) return ""; // zincirde sertifikadan ayrı bir kök yok
            var kok = chain.ChainElements[^1].Certificate;
            if (!kok.Subject.Contains("Talvirio Kok CA", StringComparison.OrdinalIgnoreCase)
                && !kok.Subject.Contains("MerkezKontrol Kok CA", StringComparison.OrdinalIgnoreCase)) return "";
            // RawData is the DER encoding, so the result is the base64 text of the DER bytes, with
            // no PEM header lines.
            return Convert.ToBase64String(kok.RawData);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Sunucu URL'u, komut satırı başlatma betiğine JSON dizesi içinden enjekte
    /// edildiği için doğrulanmalı (URL'daki tırnak/satır sonu yapıyı bozup keyfi
    /// komut çalıştırılmasına yol açabilirdi).
    /// </summary>
    internal static bool SunucuAdresiGecerliMi(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 200) return false;
        // Kabukta anlamı olan karakterler de reddediliyor.
        if (url.IndexOfAny(['"', '\'', ';', '&', '|', '<', '>', '`', '\n', '\r']) >= 0) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        // Only the host is pattern-checked; the port and path pass as parsed. An IPv6 literal host
        // fails because its brackets and colons are outside the allowed set.
        return Regex.IsMatch(uri.Host, "^[A-Za-z0-9._-]+$");
    }

    /// <summary>
    /// Configuration takes precedence. The AppSettings row with key ServerUrl is read only when the
    /// config value is null or empty. If the row or its value is missing, the built-in default is
    /// returned.
    /// </summary>
    private async Task<string> GetServerUrl()
    {
        var fromConfig = _config["Deployment:ServerUrl"];
        if (string.IsNullOrEmpty(fromConfig))
        {
            var setting = await _db.AppSettings.FirstOrDefaultAsync(s => s.Key == "ServerUrl");
            fromConfig = setting?.Value;
        }
        return fromConfig ?? "https://merkez.example:5443";
    }

    [RequirePermission("agents.manage")]
    [HttpPost("wake-on-lan")]
    public async Task<IActionResult> WakeOnLan([FromBody] WakeOnLanRequest request, [FromServices] KapsamServisi kapsam)
    {
        // Scope is checked by MAC address before anything is sent, and an out-of-scope machine
        // gets 403.
        if (!await KapsamdaMi(kapsam, request.MacAddress))
            return StatusCode(403, new { message = "Bu bilgisayar erişim kapsamınızda değil." });

        try
        {
            // A malformed MAC and an unparsable IpAddress both raise FormatException, which the
            // catch below turns into a 400.
            await SendMagicPacket(request.MacAddress, request.IpAddress);
            return Ok(new { message = $"Wake-on-LAN paketi gönderildi: {request.MacAddress}" });
        }
        catch (FormatException ex)
        {
            return BadRequest(new { message = HataCevirici.Turkce(ex) });
        }
    }

    [RequirePermission("agents.manage")]
    [HttpPost("wake-on-lan/bulk")]
    public async Task<IActionResult> WakeOnLanBulk([FromBody] WakeOnLanBulkRequest request, [FromServices] KapsamServisi kapsam)
    {
        if (request.MacAddresses is null || request.MacAddresses.Count == 0)
            return BadRequest(new { message = "MAC adresi listesi boş." });

        var izinliMacler = new List<string>();
        // Out-of-scope MACs are only counted. They are reported as one summary entry with an empty
        // mac, placed at the head of the results.
        int kapsamDisi = 0;
        foreach (var mac in request.MacAddresses)
        {
            if (await KapsamdaMi(kapsam, mac)) izinliMacler.Add(mac);
            else kapsamDisi++;
        }

        var results = new List<object>();
        if (kapsamDisi > 0)
            results.Add(new { mac = "", ok = false, message = $"{kapsamDisi} bilgisayar erişim kapsamınızda olmadığı için atlandı." });

        foreach (var mac in izinliMacler)
        {
            try
            {
                // The bulk request carries no IP, so every packet here goes to the global
                // broadcast address.
                await SendMagicPacket(mac);
                results.Add(new { mac, ok = true, message = "Paket gönderildi" });
            }
            catch (FormatException ex)
            {
                results.Add(new { mac, ok = false, message = HataCevirici.Turkce(ex) });
            }
        }

        return Ok(results);
    }

    private static async Task SendMagicPacket(string macAddress, string? broadcastIp = null)
    {
        // Colon, dash and dot separators are removed, so AA:BB:CC:DD:EE:FF, AA-BB-CC-DD-EE-FF and
        // AABB.CCDD.EEFF all become AABBCCDDEEFF. Anything that is not exactly twelve hex digits
        // is rejected.
        var macHex = macAddress.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
        if (macHex.Length != 12 || !macHex.All(c => Uri.IsHexDigit(c)))
            throw new FormatException($"Geçersiz MAC adresi: {macAddress}");

        var macBytes = new byte[6];
        for (var i = 0; i < 6; i++)
            macBytes[i] = Convert.ToByte(macHex.Substring(i * 2, 2), 16);

        // The magic packet is six 0xFF bytes followed by the MAC repeated sixteen times: 6 + 16 ×
        // 6 = 102 bytes.
        var packet = new byte[102];
        for (var i = 0; i < 6; i++)
            packet[i] = 0xFF;
        // Copy i starts at offset 6 + 6i, so the last copy (i = 15) fills bytes 96 to 101.
        for (var i = 0; i < 16; i++)
            Buffer.BlockCopy(macBytes, 0, packet, 6 + i * 6, 6);

        // Verilen IP varsa paket ona, yoksa genel yayına (255.255.255.255) gönderilir.
        IPAddress broadcast = string.IsNullOrWhiteSpace(broadcastIp)
            ? IPAddress.Broadcast
            : IPAddress.Parse(broadcastIp);

        using var client = new UdpClient();
        client.EnableBroadcast = true;
        // Port 9 is the discard port conventionally used for Wake-on-LAN. EnableBroadcast must be
        // set before sending to a broadcast address.
        await client.SendAsync(packet, packet.Length, new IPEndPoint(broadcast, 9));
    }

    [RequirePermission("agents.restart")]
    [HttpPost("remote-restart-service")]
    public IActionResult RemoteRestartService([FromBody] RemoteRestartRequest request)
    {
        if (request.HostNames is null || request.HostNames.Count == 0)
            return BadRequest(new { message = "Bilgisayar listesi boş." });

        var results = new List<object>();
        foreach (var hostName in request.HostNames)
        {
            // An invalid name is reported for that host and skipped, so the remaining hosts are
            // still processed.
            if (!IsValidHostName(hostName))
            {
                results.Add(new { host = hostName, success = false, message = "Geçersiz bilgisayar adı." });
                continue;
            }
            // Each host runs stop, a two-second pause and start synchronously on the request
            // thread, so n hosts take at least 2n seconds.
            try
            {
                // sc.exe argümanlarla (ArgumentList, string interpolation değil) çağrılıyor.
                var (codeStop, outStop) = RunProcess("sc.exe", "\\\\" + hostName, "stop", "MerkezKontrol Agent");
                System.Threading.Thread.Sleep(2000);
                var (codeStart, outStart) = RunProcess("sc.exe", "\\\\" + hostName, "start", "MerkezKontrol Agent");
                // The stop exit code is not read; success depends only on the start call returning
                // zero. The host is passed as \\name, the form sc.exe uses for a remote machine.
                results.Add(new { host = hostName, success = codeStart == 0, message = codeStart == 0 ? "Servis yeniden başlatıldı" : "Başlatma hatası: " + outStart });
            }
            catch (Exception ex)
            {
                results.Add(new { host = hostName, success = false, message = HataCevirici.Turkce(ex) });
            }
        }
        return Ok(results);
    }

    /// <summary>
    /// Uzak komuta verilecek bilgisayar adının yalnız harf, rakam, nokta, tire ve
    /// alt çizgiden oluştuğunu ve 64 karakteri aşmadığını denetler.
    /// </summary>
    internal static bool IsValidHostName(string? host)
    {
        return !string.IsNullOrWhiteSpace(host) && host.Length <= 64 && Regex.IsMatch(host, "^[A-Za-z0-9._-]+$");
    }

    private static (int ExitCode, string Output) RunProcess(string fileName, params string[] arguments)
    {
        // Both output streams are redirected so their text can be returned. ArgumentList passes
        // each argument separately, so a value containing spaces, such as the service name,
        // reaches the program as a single argument without manual quoting.
        var psi = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in arguments) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Standard output is read to the end first, then standard error, and the two are
        // concatenated into one string.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit(30000);
        return (process.ExitCode, output);
    }

    private Task<string?> DeleteAgentRecordInternalAsync(string agentId) => AjanKaydi.SilAsync(_db, agentId, HttpContext.RequestAborted);

    [RequirePermission("agents.delete")]
    [HttpPost("bulk-remove")]
    public async Task<IActionResult> BulkRemove([FromBody] BulkRemoveRequest request, [FromServices] AgentSessionManager sessions, [FromServices] AjanKaldirmaServisi kaldirma, [FromServices] IHubContext<MeshBridgeHub> hub)
    {
        // Duplicate IDs are removed first, so an agent listed twice receives one command.
        var ids = request.AgentIds?.Distinct().ToList() ?? new List<string>();
        if (ids.Count == 0)
            return BadRequest(new { message = "Ajan seçilmedi." });

        var sentIds = new List<string>();
        var offlineIds = new List<string>();
        foreach (var id in ids)
        {
            // An agent with no live hub connection is counted as offline and receives nothing. A
            // send that throws is treated the same way.
            var connectionId = sessions.GetConnectionId(id);
            if (connectionId is null)
            {
                offlineIds.Add(id);
                continue;
            }
            try
            {
                // Only the command is sent here; the agent record is not deleted during this
                // request.
                await hub.Clients.Client(connectionId).SendAsync("RemoteCommand", "uninstall-agent", "", "");
                sentIds.Add(id);
            }
            catch
            {
                offlineIds.Add(id);
            }
        }

        // Kayıt, makine bağlantıyı kesince silinmek üzere işaretleniyor.
        foreach (var id in sentIds)
            kaldirma.Isaretle(id);

        // No record is removed during the request, so removed, failed and their ID lists are
        // always zero or empty. For example, five IDs with three connected agents give sent 3 and
        // offline 2.
        return Ok(new
        {
            removed = 0,
            removedIds = new List<string>(),
            failedIds = new List<string>(),
            sent = sentIds.Count,
            failed = 0,
            notFoundIds = new List<string>(),
            offline = offlineIds.Count,
            offlineIds,
            message = $"{sentIds.Count} makineye kaldırma komutu gönderildi. "
                + "Makine bağlantıyı kesince kaydı kendiliğinden silinecek (en çok birkaç dakika). Kaldırılamayan makinenin kaydı korunur. "
                + $"{offlineIds.Count} makine çevrimdışı olduğu için atlandı.",
        });
    }

    /// <summary>
    /// Envanter JSON'undan kullanıcı: önce açık oturumun kullanıcısı, yoksa yerel yönetici
    /// olmayan profillerden en son kullanılanı. Bulunamazsa boş.
    /// </summary>
    private static string ExtractUserFromJson(string inventoryJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(inventoryJson);
            var root = doc.RootElement;

            // A non-empty UserSessions array takes precedence, and the first session's Username is
            // returned when it is not empty.
            if (FindProperty(root, "UserSessions") is { ValueKind: JsonValueKind.Array } oturumlar && oturumlar.GetArrayLength() > 0)
            {
                var kullanici = FindProperty(oturumlar[0], "Username")?.GetString();
                if (!string.IsNullOrEmpty(kullanici)) return kullanici;
            }

            // Profiles marked as local admin, or without a name, are skipped. A profile whose
            // LastUseTime parses and is later than the current best replaces the choice. A profile
            // without a usable time is taken only while nothing has been chosen yet. For example,
            // A (no time), B (time 5), C (time 3) yields B.
            if (FindProperty(root, "UserProfiles") is { ValueKind: JsonValueKind.Array } profiller)
            {
                var secilen = "";
                var enSon = DateTimeOffset.MinValue;
                foreach (var profil in profiller.EnumerateArray())
                {
                    if (FindProperty(profil, "IsLocalAdmin") is { ValueKind: JsonValueKind.True }) continue;
                    var ad = FindProperty(profil, "UserName")?.GetString();
                    if (string.IsNullOrEmpty(ad)) continue;
                    if (FindProperty(profil, "LastUseTime") is { } zaman
                        && DateTimeOffset.TryParse(zaman.GetString(), out var t) && t > enSon)
                    {
                        enSon = t;
                        secilen = ad;
                        continue;
                    }
                    if (secilen.Length == 0) secilen = ad;
                }
                return secilen;
            }
        }
        catch { }
        // Malformed JSON, a non-object root, or a document with neither array all end here with an
        // empty string.
        return "";
    }

    /// <summary>
    /// A single dash or em dash counts as empty, as do null and whitespace.
    /// </summary>
    private static bool IsEmptyUser(string? user)
        => string.IsNullOrWhiteSpace(user) || user == "-" || user == "—";

    /// <summary>
    /// Names are matched case-insensitively and the first match wins. EnumerateObject throws on a
    /// non-object element, and the catch in ExtractUserFromJson absorbs that.
    /// </summary>
    private static JsonElement? FindProperty(JsonElement element, string name)
    {
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }
        return null;
    }

    /// <summary>
    /// An initial and maximum count of three allows at most three concurrent holders.
    /// </summary>
    private static readonly SemaphoreSlim _downloadThrottle = new(3, 3);

    /// <summary>
    /// Strips the same separators as SendMagicPacket and also upper-cases, so aa:bb:cc:dd:ee:ff
    /// becomes AABBCCDDEEFF. Null becomes empty, and neither length nor hex digits are checked.
    /// </summary>
    internal static string MacNormalize(string? mac)
        => (mac ?? "").Replace(":", "").Replace("-", "").Replace(".", "").Trim().ToUpperInvariant();

    public sealed record KritikIzlemeIstek(bool Acik);

    public sealed class KunyeUpdateDto
    {
        public string? KunyeNo { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public DateTime? WarrantyEnd { get; set; }
        public string? Supplier { get; set; }
        public bool Temizle { get; set; }
    }

    public sealed class BulkMaintenanceDto
    {
        public bool Enable { get; set; }
        public List<string> AgentIds { get; set; } = new();
    }

    public sealed class WakeOnLanRequest
    {
        /// <summary>
        /// When this is null or whitespace, the packet goes to 255.255.255.255. Otherwise it must
        /// parse as an IP address, or the request fails with 400.
        /// </summary>
        public string? IpAddress { get; set; }
        public string MacAddress { get; set; } = string.Empty;
    }

    public sealed class WakeOnLanBulkRequest
    {
        public List<string> MacAddresses { get; set; } = new();
    }

    public sealed class RemoteRestartRequest
    {
        public List<string> HostNames { get; set; } = new();
    }

    public sealed class BulkRemoveRequest
    {
        public List<string> AgentIds { get; set; } = new();
    }
}
