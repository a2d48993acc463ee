/*
 * Reads a network device's running configuration over an interactive SSH shell, then compares
 * saved configurations. SshIleOkuAsync connects and hands the shell to OkuAsync through the
 * IKomutSatiri adapter. OkuAsync drains the login banner and takes the prompt from it. It then
 * sends candidate commands one by one until one returns enough error-free output.
 * KomutCiktisiAsync pages through the output until the prompt reappears, and SatirlaraAyir and
 * Temizle reduce the terminal text to plain lines. AnlamliSatirlar, Ozet and Fark drop volatile
 * header lines before hashing or diffing two configurations.
 */
using System.Text;
using System.Text.RegularExpressions;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Services;

public static class AgYapilandirmaOkuyucu
{
    /// <summary>
    /// OkuAsync picks entries 1 and 2 by index from the prompt's shape, so reordering this array
    /// changes which command those prompts get first.
    /// </summary>
    public static readonly (string cihaz, string deyim)[] Adaylar =
    {
        ("Cisco / Aruba / HP / Dell",        "show running-config"),
        ("Huawei / H3C / HP Comware",        "display current-configuration"),
        ("MikroTik",                         "/export"),
        ("Juniper",                          "show configuration | display set"),
        ("Fortinet",                         "show full-configuration"),
    };

    /// <summary>
    /// The cap is compared with StringBuilder length, so it counts characters rather than encoded
    /// bytes.
    /// </summary>
    public const int EnCokBayt = 4 * 1024 * 1024;

    /// <summary>
    /// Matches a pager or "press any key" prompt only at the end of the text, so KomutCiktisiAsync
    /// knows to send a space for the next page.
    /// </summary>
    private static readonly Regex Devam = new(
        @"(-+\s*\(?\s*more[^\r\n]*|<-+\s*more\s*-+>|press any key to continue[^\r\n]*)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unlike Devam, this removes pager markers anywhere in the text, since they stay embedded in
    /// the captured output.
    /// </summary>
    private static readonly Regex DevamHepsi = new(
        @"-+\s*\(?\s*more[^\r\n]*?-+\)?|<-+\s*more\s*-+>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Strips terminal escape sequences such as colour and cursor codes.
    /// </summary>
    private static readonly Regex Kacis = new(
        @"\x1b\[[0-9;?]*[A-Za-z]|\x1b[=>]",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Multiline, so each line start is tested; OkuAsync applies it only to the first four
    /// non-blank lines of output.
    /// </summary>
    private static readonly Regex HataIzi = new(
        @"^\s*(%\s|\^\s*$|error:|unrecognized command|unknown command|bad command name|syntax error|invalid input|command not found|incomplete command|ambiguous command|unknown action|command fail|permission denied|not authorized)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lines such as timestamps, build banners and lone "!" separators can change without any real
    /// configuration change, so they are left out of hashing and diffing.
    /// </summary>
    private static readonly Regex Degisken = new(
        @"^\s*(! Last configuration change|! NVRAM config last updated|! No configuration change since|!Time:|!\s*Current configuration\s*:|Current configuration\s*:|Building configuration|ntp clock-period|## Last (commit|changed)|# \w{3}/\d{2}/\d{4} .*by RouterOS|# \d{4}-\d{2}-\d{2} .*by RouterOS|#conf_file_ver|: Written by|!\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="zamanAsimi">Komutsal çıktının en çok süresi — bu geçince elimizdekiyle dönülür.</param>
    public static async Task<Sonuc> OkuAsync(
        IKomutSatiri hat, string komut, string ilkDene, TimeSpan zamanAsimi, CancellationToken ct = default)
    {
        // One deadline covers every command attempt, not each command separately.
        var bitis = DateTime.UtcNow + zamanAsimi;

        // Collects the banner until 700 ms of silence, for at most 10 s.
        var hosgeldin = await SessizligeKadarAsync(hat, TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(10), ct);
        var duz = hosgeldin;
        // Presses Enter at most twice to get past "press any key" or "continue" screens before
        // reading the prompt.
        for (var i = 0; i < 2 && Regex.IsMatch(SonSatir(duz), "press any key|continue", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); i++)
        {
            hat.Yaz("\n");
            duz = await SessizligeKadarAsync(hat, TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(6), ct);
        }
        // This exact text is later compared with the last output line to tell that a command has
        // finished.
        var istem = SonSatir(duz);

        if (istem.Length == 0)
        {
            hat.Yaz("\n");
            istem = SonSatir(await SessizligeKadarAsync(hat, TimeSpan.FromMilliseconds(700), TimeSpan.FromSeconds(6), ct));
        }
        if (istem.Length == 0)
            return new Sonuc(false, "", "", "Cihaz komut istemi göstermedi (kabuk açılamadı).");

        // An explicit command is tried alone. Otherwise the order is ilkDene, then a guess from
        // the prompt, then every candidate, deduplicated case-insensitively keeping first
        // positions. Example: prompt "<sw1>" with empty ilkDene gives display
        // current-configuration first, then the others.
        var turlar = new List<string>();
        if (komut.Trim().Length > 0) turlar.Add(komut.Trim());
        else
        {
            if (ilkDene.Trim().Length > 0) turlar.Add(ilkDene.Trim());
            if (istem.StartsWith('<') || (istem.StartsWith('[') && istem.EndsWith(']'))) turlar.Add(Adaylar[1].deyim);
            else if (istem.Contains("] >")) turlar.Add(Adaylar[2].deyim);
            turlar.AddRange(Adaylar.Select(a => a.deyim));
            turlar = turlar.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        var son = "";
        foreach (var deyim in turlar)
        {
            if (DateTime.UtcNow >= bitis) break;
            ct.ThrowIfCancellationRequested();

            hat.Yaz(deyim + "\n");
            var (ham, tamam) = await KomutCiktisiAsync(hat, istem, bitis, ct);
            var cikti = Temizle(ham, deyim, istem);

            // Incomplete with nothing usable means no reply; the next candidate is tried.
            if (!tamam && cikti.Length == 0)
            {
                son = "Cihaz komuta yanıt vermedi.";
                continue;
            }

            var satirlar = cikti.Split('\n').Where(s => s.Trim().Length > 0).ToList();
            var ilkler = string.Join("\n", satirlar.Take(4));
            // Fewer than 8 non-blank lines, or an error pattern near the top, counts as a rejected
            // command; the error line (or the first line) is kept as the reason.
            if (satirlar.Count < 8 || HataIzi.IsMatch(ilkler))
            {
                son = satirlar.Count == 0
                    ? "Komut çıktı üretmedi."
                    : Kisalt(satirlar.FirstOrDefault(s => HataIzi.IsMatch(s)) ?? satirlar[0]);
                continue;
            }

            // Output that looked valid but timed out is not saved, and no further candidates are
            // tried.
            if (!tamam)
                return new Sonuc(false, "", deyim,
                    "Yapılandırma okunurken süre doldu; çıktı yarım kaldığı için kaydedilmedi.");
            return new Sonuc(true, cikti, deyim, "");
        }

        // A prompt ending in ">" that fits none of the other shapes suggests an unprivileged
        // session, so a hint about privileged mode is added.
        var kullaniciKipi = istem.EndsWith('>') && !istem.StartsWith('<') && !istem.Contains("] >") && !istem.Contains('@');
        return new Sonuc(false, "", "",
            "Yapılandırma okunamadı" +
            (son.Length > 0 ? ": " + son : ".") +
            (kullaniciKipi
                ? " Kullanıcı yetkili kipte (enable / privilege 15) açılmıyor olabilir; doğrudan yetkili açılan bir hesap kullanın."
                : ""));
    }

    /// <summary>
    /// Reads until the prompt reappears, answering pager prompts along the way; tamam is true only
    /// when the prompt was seen.
    /// </summary>
    private static async Task<(string ham, bool tamam)> KomutCiktisiAsync(
        IKomutSatiri hat, string istem, DateTime bitis, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var sonVeri = DateTime.UtcNow;

        while (DateTime.UtcNow < bitis && sb.Length < EnCokBayt)
        {
            ct.ThrowIfCancellationRequested();
            var n = hat.Oku();

            if (n.Length > 0)
            {
                sb.Append(n);
                sonVeri = DateTime.UtcNow;

                // Only the last 200 characters, with escapes removed, are checked for a pager
                // prompt.
                var son = sb.Length > 200 ? sb.ToString(sb.Length - 200, 200) : sb.ToString();
                if (Devam.IsMatch(Kacis.Replace(son, "")))
                    hat.Yaz(" ");

                continue;
            }

            var sessiz = DateTime.UtcNow - sonVeri;
            // Finished when there has been 400 ms of quiet, the buffer is longer than the prompt
            // plus two characters, and the last line of the final 2000 characters equals the
            // prompt.
            if (sessiz > TimeSpan.FromMilliseconds(400)
                && sb.Length > istem.Length + 2
                && SonSatir(sb.ToString(Math.Max(0, sb.Length - 2000), Math.Min(2000, sb.Length))) == istem)
                return (sb.ToString(), true);

            // Twelve seconds of silence without the prompt ends the read as incomplete.
            if (sessiz > TimeSpan.FromSeconds(12))
                return (sb.ToString(), false);

            await Task.Delay(40, ct);
        }
        // Reached when the deadline passes or the size cap is hit; both count as incomplete.
        return (sb.ToString(), false);
    }

    /// <summary>
    /// The silence timer only counts after some data has arrived; with no data at all it waits the
    /// full enCok.
    /// </summary>
    private static async Task<string> SessizligeKadarAsync(
        IKomutSatiri hat, TimeSpan sessizlik, TimeSpan enCok, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var bas = DateTime.UtcNow;
        var sonVeri = DateTime.UtcNow;
        while (DateTime.UtcNow - bas < enCok)
        {
            ct.ThrowIfCancellationRequested();
            var n = hat.Oku();
            if (n.Length > 0) { sb.Append(n); sonVeri = DateTime.UtcNow; }
            else
            {
                if (sb.Length > 0 && DateTime.UtcNow - sonVeri > sessizlik) break;
                await Task.Delay(40, ct);
            }
        }
        return sb.ToString();
    }

    private static string SonSatir(string ham)
    {
        var satirlar = SatirlaraAyir(ham);
        for (var i = satirlar.Count - 1; i >= 0; i--)
            if (satirlar[i].Trim().Length > 0) return satirlar[i].Trim();
        return "";
    }

    /// <summary>Çıktıyı satırlara böler, terminal biçimini çıkarır.</summary>
    private static List<string> SatirlaraAyir(string ham)
    {
        // Escapes are removed first so pager markers wrapped in colour codes still match.
        var s = DevamHepsi.Replace(Kacis.Replace(ham, ""), "");
        var satirlar = new List<string>();
        foreach (var ham2 in s.Split('\n'))
        {
            var h = ham2.TrimEnd('\r');
            // Keeps only the text after the last carriage return, like a terminal overwriting the
            // line: "abc\rxy" becomes "xy".
            var son = h.LastIndexOf('\r');
            if (son >= 0) h = h[(son + 1)..];

            // Each backspace deletes the character before it: "ab\bc" becomes "ac".
            if (h.Contains('\b'))
            {
                var y = new StringBuilder();
                foreach (var c in h)
                    { if (c == '\b') { if (y.Length > 0) y.Length--; } else y.Append(c); }
                h = y.ToString();
            }
            // Drops remaining control characters but keeps tabs.
            h = new string(h.Where(c => c == '\t' || !char.IsControl(c)).ToArray()).TrimEnd();
            satirlar.Add(h);
        }
        return satirlar;
    }

    /// <summary>
    /// Drops the echoed command if it appears in the first three lines, plus trailing blank or
    /// prompt lines and leading blank lines.
    /// </summary>
    public static string Temizle(string ham, string komut, string istem)
    {
        var satirlar = SatirlaraAyir(ham);
        var bas = 0;
        for (var i = 0; i < Math.Min(3, satirlar.Count); i++)
        {
            if (satirlar[i].Contains(komut, StringComparison.OrdinalIgnoreCase))
            {
                bas = i + 1;
                break;
            }
        }

        var son = satirlar.Count;
        while (son > bas && (satirlar[son - 1].Trim().Length == 0 || satirlar[son - 1].Trim() == istem))
            son--;
        while (bas < son && satirlar[bas].Trim().Length == 0)
            bas++;

        return string.Join("\n", satirlar.Skip(bas).Take(son - bas));
    }

    // ---- fark (cihaz yapılandırma panosu) -----------------------------------

    public static string Ozet(string icerik) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes(string.Join("\n", AnlamliSatirlar(icerik))))).ToLowerInvariant();

    /// <summary>
    /// Trailing whitespace and CR are trimmed before Degisken is tested, and empty lines are
    /// dropped.
    /// </summary>
    public static IEnumerable<string> AnlamliSatirlar(string icerik) =>
        icerik.Split('\n').Select(s => s.TrimEnd('\r', ' ', '\t'))
            .Where(s => s.Length > 0 && !Degisken.IsMatch(s));

    /// <summary>
    /// Compares counts of each line, ignoring order. Example: "x" once in eski and twice in yeni
    /// adds one "x" to eklenen. Lines appear in order of first occurrence.
    /// </summary>
    public static (List<string> eklenen, List<string> silinen) Fark(string eski, string yeni)
    {
        Dictionary<string, int> Say(string s)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var x in AnlamliSatirlar(s)) d[x] = d.GetValueOrDefault(x) + 1;
            return d;
        }
        var (eskiDos, yeniDos) = (Say(eski), Say(yeni));

        var eklenen = new List<string>();
        var silinen = new List<string>();
        foreach (var x in AnlamliSatirlar(yeni).Distinct())
            for (var i = eskiDos.GetValueOrDefault(x); i < yeniDos[x]; i++) eklenen.Add(x);
        foreach (var x in AnlamliSatirlar(eski).Distinct())
            for (var i = yeniDos.GetValueOrDefault(x); i < eskiDos[x]; i++) silinen.Add(x);
        return (eklenen, silinen);
    }

    /// <summary>
    /// Limits a message to 160 characters after trimming, adding an ellipsis when cut.
    /// </summary>
    private static string Kisalt(string s) => s.Trim().Length <= 160 ? s.Trim() : s.Trim()[..160] + "…";

    /// <summary>
    /// Offers both password and keyboard-interactive login, answering every keyboard-interactive
    /// question with the password.
    /// </summary>
    public static async Task<Sonuc> SshIleOkuAsync(string host, int port, string kullanici, string sifre,
        string komut, string ilkDene, CancellationToken ct = default)
    {
        try
        {
            var kb = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(kullanici);
            kb.AuthenticationPrompt += (_, e) =>
            {
                foreach (var soru in e.Prompts) soru.Response = sifre;
            };
            var baglanti = new Renci.SshNet.ConnectionInfo(host, port, kullanici,
                new Renci.SshNet.PasswordAuthenticationMethod(kullanici, sifre), kb)
            { Timeout = TimeSpan.FromSeconds(15) };

            using var istemci = new Renci.SshNet.SshClient(baglanti);
            await Task.Run(() => istemci.Connect(), ct);
            // Shell of 250 columns by 1000 rows with a 262144-byte buffer.
            using var akis = istemci.CreateShellStream("vt100", 250, 1000, 2000, 1600, 262144);
            var sonuc = await OkuAsync(new SshHatti(akis), komut, ilkDene, TimeSpan.FromSeconds(120), ct);
            // Disconnect errors are ignored so the read result is still returned.
            try { istemci.Disconnect(); } catch { }
            return sonuc;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown above. Other failures become messages: auth-related text
            // means rejected credentials, socket or SSH timeout errors mean unreachable, and
            // anything else goes to HataCevirici.
            var hata = ex.Message;
            var cev =
                hata.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
                || hata.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ? "Kullanıcı adı ya da parola kabul edilmedi."
                : ex is System.Net.Sockets.SocketException || ex is Renci.SshNet.Common.SshOperationTimeoutException
                    ? "Cihaza SSH ile ulaşılamadı (adres, port ya da güvenlik duvarı)."
                : Shared.HataCevirici.Turkce(ex);
            return new Sonuc(false, "", "", cev);
        }
    }

    /// <summary>
    /// Oku never blocks and returns "" when no data is waiting; the polling loops rely on this.
    /// </summary>
    private sealed class SshHatti : Services.IKomutSatiri
    {
        private readonly Renci.SshNet.ShellStream _akis;
        public SshHatti(Renci.SshNet.ShellStream akis) => _akis = akis;
        public void Yaz(string metin) { _akis.Write(metin); _akis.Flush(); }
        public string Oku() => _akis.DataAvailable ? _akis.Read() : "";
    }

    /// <summary>
    /// On failure Icerik is empty and Hata holds the reason; Komut names the command behind a
    /// successful read or a timed-out one.
    /// </summary>
    public sealed record Sonuc(bool Basarili, string Icerik, string Komut, string Hata);
}
