/*
 * Runs one of two embedded PowerShell scripts against the Windows Update COM API. One only
 * searches for pending software updates; the other searches, downloads and installs them. The JSON
 * line each script prints is turned into a Sonuc. TaraAsync and KurAsync share one process-wide
 * semaphore and never wait for it, so a request made while any scan or install is running gets an
 * immediate "already running" result. CalistirAsync starts powershell.exe through
 * PowerShellCalistirAsync with a per-operation time limit, cuts the JSON object out of stdout and
 * maps it onto the public result. Missing output, unreadable JSON, a timeout or an exception each
 * become a Sonuc with Basarili false and an explanatory Mesaj.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Windows Update'i PowerShell üzerinden sürer (PSWindowsUpdate modülü gerektirmez, COM kullanır).
/// Bir kurulum diğerini bozmasın diye aynı anda yalnız bir güncelleme çalışır.
/// </summary>
public sealed class WindowsUpdateService
{
    /// <summary>
    /// Static, so the one-at-a-time rule covers every instance of the service in the process. An
    /// initial and maximum count of 1 makes it a single lock that scanning and installing share.
    /// </summary>
    private static readonly SemaphoreSlim _kilit = new(1, 1);
    private readonly ILogger<WindowsUpdateService> _logger;

    public WindowsUpdateService(ILogger<WindowsUpdateService> logger) => _logger = logger;

    /// <summary>
    /// Scan script. The reboot flag is read in its own try, so a SystemInfo failure does not stop
    /// the search. An update counts as critical if any category name matches the security or
    /// critical pattern (English or Turkish) or if MsrcSeverity is Critical or Important. Titles
    /// are capped at 50, but pending keeps the full count. Errors are caught into message, so one
    /// JSON object is printed in both branches.
    /// </summary>
    private const string TaramaBetigi = @"$ErrorActionPreference = 'Stop'
# ---- Hata aciklayici ------------------------------------------------------
# Windows Update hatalari HRESULT olarak gelir ve teknisyene hicbir sey
# anlatmaz. Kodu TURKCE sebebe cevirir, ustune makinenin guncelleme kaynagini
# ve vekil sunucu durumunu ekler: sorunun bizde mi, agda mi oldugu tek bakista
# gorulsun.
function Hata-Acikla($h) {
    $kod = ''
    try { $ic = $h.Exception; while ($ic.InnerException) { $ic = $ic.InnerException }; $kod = ('0x{0:X8}' -f $ic.HResult) } catch { }
    $ozet = switch ($kod) {
        '0x80072EFE' { 'guncelleme sunucusuyla baglanti koptu (ag/vekil/guvenlik duvari)' }
        '0x80072EFD' { 'guncelleme sunucusuna baglanilamadi (ag/vekil/guvenlik duvari)' }
        '0x80072EE7' { 'guncelleme sunucusunun adi cozulemedi (DNS)' }
        '0x80072EE2' { 'guncelleme sunucusu zaman asimi (ag yavas ya da engelli)' }
        '0x80072F8F' { 'guvenli baglanti kurulamadi (makine saati ya da sertifika sorunu)' }
        '0x8024402C' { 'WSUS/vekil sunucuya ulasilamiyor' }
        '0x80244022' { 'guncelleme sunucusu mesgul ya da kapali (HTTP 503)' }
        '0x80240438' { 'guncelleme sunucusuna ulasilamiyor' }
        '0x80244018' { 'guncelleme sunucusu erisimi reddetti (HTTP 403)' }
        '0x8024401C' { 'guncelleme sunucusu zaman asimi (HTTP 408)' }
        default      { '' }
    }
    # Taninmayan hatada HRESULT gostermek yaniltici olur (.NET'in kendi kodu
    # cikar): ozgun mesaji aynen veririz.
    if (-not $ozet) {
        $kod = ''
        $ozet = $h.Exception.Message
    }

    # Guncelleme kaynagi: WSUS mu, Microsoft Update mi?
    $kaynak = 'Microsoft Update (internet)'
    try {
        $au = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate'
        if (Test-Path $au) {
            $wsus = (Get-ItemProperty -Path $au -Name WUServer -ErrorAction SilentlyContinue).WUServer
            if ($wsus) { $kaynak = ""WSUS: $wsus"" }
        }
    } catch { }

    # Windows Update KULLANICI vekilini degil, makine duzeyindeki WinHTTP
    # vekilini kullanir. Kurumda vekil zorunluysa ve bu bos ise hata kacinilmaz.
    $vekil = 'tanimsiz'
    try {
        $v = netsh winhttp show proxy 2>$null | Out-String
        if ($v -match 'Proxy Server\(s\)\s*:\s*(\S+)') { $vekil = $Matches[1] }
        elseif ($v -match 'Vekil Sunucu\(lar\)\s*:\s*(\S+)') { $vekil = $Matches[1] }
    } catch { }

    $ek = ""Kaynak: $kaynak. WinHTTP vekili: $vekil.""
    if ($kod) { return ""$ozet ($kod). $ek"" }
    return ($ozet.TrimEnd('.', ' ') + '. ' + $ek)
}

$sonuc = @{ ok = $false; pending = 0; critical = 0; installed = 0; reboot = $false; titles = @(); message = '' }
try {
    $sistem = New-Object -ComObject Microsoft.Update.SystemInfo
    $sonuc.reboot = [bool]$sistem.RebootRequired
} catch { }
try {
    $oturum = New-Object -ComObject Microsoft.Update.Session
    $arayici = $oturum.CreateUpdateSearcher()
    $bulunan = $arayici.Search(""IsInstalled=0 and Type='Software' and IsHidden=0"")
    $liste = @()
    $kritik = 0
    foreach ($g in $bulunan.Updates) {
        $liste += $g.Title
        $onem = ''
        try { $onem = [string]$g.MsrcSeverity } catch { }
        $guvenlik = $false
        try {
            foreach ($k in $g.Categories) {
                if ($k.Name -match 'Security|Critical|Güvenlik|Kritik') { $guvenlik = $true }
            }
        } catch { }
        if ($guvenlik -or $onem -eq 'Critical' -or $onem -eq 'Important') { $kritik++ }
    }
    $sonuc.ok = $true
    $sonuc.pending = $liste.Count
    $sonuc.critical = $kritik
    $sonuc.titles = @($liste | Select-Object -First 50)
    $sonuc.message = ""$($liste.Count) guncelleme bekliyor ($kritik kritik/guvenlik).""
} catch {
    $sonuc.message = ""Tarama basarisiz: "" + (Hata-Acikla $_)
}
$sonuc | ConvertTo-Json -Compress -Depth 3";

    /// <summary>
    /// Install script. An update whose EULA cannot be accepted is skipped by continue. Only updates
    /// that report IsDownloaded after the download reach the installer. A per-update ResultCode of
    /// 2 counts as installed. Example: 5 found, 1 EULA refused, 4 downloaded, 3 with code 2 gives
    /// installed 3 and the message "3 / 4". With nothing found, ok is true and installed is 0. With
    /// nothing downloaded, ok stays false. Pending is recounted with the same searcher afterwards,
    /// and stays 0 if that search fails.
    /// </summary>
    private const string KurulumBetigi = @"$ErrorActionPreference = 'Stop'
# ---- Hata aciklayici ------------------------------------------------------
# Windows Update hatalari HRESULT olarak gelir ve teknisyene hicbir sey
# anlatmaz. Kodu TURKCE sebebe cevirir, ustune makinenin guncelleme kaynagini
# ve vekil sunucu durumunu ekler: sorunun bizde mi, agda mi oldugu tek bakista
# gorulsun.
function Hata-Acikla($h) {
    $kod = ''
    try { $ic = $h.Exception; while ($ic.InnerException) { $ic = $ic.InnerException }; $kod = ('0x{0:X8}' -f $ic.HResult) } catch { }
    $ozet = switch ($kod) {
        '0x80072EFE' { 'guncelleme sunucusuyla baglanti koptu (ag/vekil/guvenlik duvari)' }
        '0x80072EFD' { 'guncelleme sunucusuna baglanilamadi (ag/vekil/guvenlik duvari)' }
        '0x80072EE7' { 'guncelleme sunucusunun adi cozulemedi (DNS)' }
        '0x80072EE2' { 'guncelleme sunucusu zaman asimi (ag yavas ya da engelli)' }
        '0x80072F8F' { 'guvenli baglanti kurulamadi (makine saati ya da sertifika sorunu)' }
        '0x8024402C' { 'WSUS/vekil sunucuya ulasilamiyor' }
        '0x80244022' { 'guncelleme sunucusu mesgul ya da kapali (HTTP 503)' }
        '0x80240438' { 'guncelleme sunucusuna ulasilamiyor' }
        '0x80244018' { 'guncelleme sunucusu erisimi reddetti (HTTP 403)' }
        '0x8024401C' { 'guncelleme sunucusu zaman asimi (HTTP 408)' }
        default      { '' }
    }
    # Taninmayan hatada HRESULT gostermek yaniltici olur (.NET'in kendi kodu
    # cikar): ozgun mesaji aynen veririz.
    if (-not $ozet) {
        $kod = ''
        $ozet = $h.Exception.Message
    }

    # Guncelleme kaynagi: WSUS mu, Microsoft Update mi?
    $kaynak = 'Microsoft Update (internet)'
    try {
        $au = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate'
        if (Test-Path $au) {
            $wsus = (Get-ItemProperty -Path $au -Name WUServer -ErrorAction SilentlyContinue).WUServer
            if ($wsus) { $kaynak = ""WSUS: $wsus"" }
        }
    } catch { }

    # Windows Update KULLANICI vekilini degil, makine duzeyindeki WinHTTP
    # vekilini kullanir. Kurumda vekil zorunluysa ve bu bos ise hata kacinilmaz.
    $vekil = 'tanimsiz'
    try {
        $v = netsh winhttp show proxy 2>$null | Out-String
        if ($v -match 'Proxy Server\(s\)\s*:\s*(\S+)') { $vekil = $Matches[1] }
        elseif ($v -match 'Vekil Sunucu\(lar\)\s*:\s*(\S+)') { $vekil = $Matches[1] }
    } catch { }

    $ek = ""Kaynak: $kaynak. WinHTTP vekili: $vekil.""
    if ($kod) { return ""$ozet ($kod). $ek"" }
    return ($ozet.TrimEnd('.', ' ') + '. ' + $ek)
}

$sonuc = @{ ok = $false; pending = 0; critical = 0; installed = 0; reboot = $false; titles = @(); message = '' }
try {
    $oturum = New-Object -ComObject Microsoft.Update.Session
    $arayici = $oturum.CreateUpdateSearcher()
    $bulunan = $arayici.Search(""IsInstalled=0 and Type='Software' and IsHidden=0"")

    if ($bulunan.Updates.Count -eq 0) {
        $sonuc.ok = $true
        $sonuc.message = 'Bekleyen guncelleme yok.'
    } else {
        $indirilecek = New-Object -ComObject Microsoft.Update.UpdateColl
        $basliklar = @()
        foreach ($g in $bulunan.Updates) {
            # Lisans kabulu gerektiren guncellemeler atlanir (kullanici onayi ister)
            if ($g.EulaAccepted -eq $false) { try { $g.AcceptEula() } catch { continue } }
            $indirilecek.Add($g) | Out-Null
            $basliklar += $g.Title
        }

        $indirici = $oturum.CreateUpdateDownloader()
        $indirici.Updates = $indirilecek
        $indirmeSonucu = $indirici.Download()

        $kurulacak = New-Object -ComObject Microsoft.Update.UpdateColl
        foreach ($g in $indirilecek) { if ($g.IsDownloaded) { $kurulacak.Add($g) | Out-Null } }

        if ($kurulacak.Count -eq 0) {
            $sonuc.message = ""Guncellemeler indirilemedi (indirme kodu: $($indirmeSonucu.ResultCode)).""
        } else {
            $kurucu = $oturum.CreateUpdateInstaller()
            $kurucu.Updates = $kurulacak
            $kurulumSonucu = $kurucu.Install()

            $basarili = 0
            for ($i = 0; $i -lt $kurulacak.Count; $i++) {
                if ($kurulumSonucu.GetUpdateResult($i).ResultCode -eq 2) { $basarili++ }
            }

            $sonuc.ok = $true
            $sonuc.installed = $basarili
            $sonuc.reboot = [bool]$kurulumSonucu.RebootRequired
            $sonuc.titles = @($basliklar | Select-Object -First 50)
            $sonuc.message = ""$basarili / $($kurulacak.Count) guncelleme kuruldu (kod: $($kurulumSonucu.ResultCode)).""
            if ($kurulumSonucu.RebootRequired) {
                $sonuc.message += ' Yeniden baslatma bekliyor.'
            }
        }
    }

    # Kurulumdan sonra kalan bekleyenleri yeniden say
    try {
        $kalan = $arayici.Search(""IsInstalled=0 and Type='Software' and IsHidden=0"")
        $sonuc.pending = $kalan.Updates.Count
    } catch { }
} catch {
    $sonuc.message = ""Kurulum basarisiz: "" + (Hata-Acikla $_)
}
$sonuc | ConvertTo-Json -Compress -Depth 3";

    /// <summary>Yalnız güncelleme arar (kurmaz).</summary>
    public async Task<Sonuc> TaraAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire that returns false at once when the lock is
        // held. Release happens only in the finally of the acquired branch, so this early return
        // never releases a slot it did not take.
        if (!await _kilit.WaitAsync(TimeSpan.Zero, ct))
            return new Sonuc { Mesaj = "Güncelleme işlemi şu an zaten çalışıyor." };
        // Searching alone gets 15 minutes before the process is killed.
        try { return await CalistirAsync(TaramaBetigi, TimeSpan.FromMinutes(15), ct); }
        finally { _kilit.Release(); }
    }

    /// <summary>Bekleyen güncellemeleri indirir ve kurar.</summary>
    public async Task<Sonuc> KurAsync(CancellationToken ct = default)
    {
        if (!await _kilit.WaitAsync(TimeSpan.Zero, ct))
            return new Sonuc { Mesaj = "Güncelleme işlemi şu an zaten çalışıyor." };
        // Download plus install gets 90 minutes, since it covers far more work than a search.
        try { return await CalistirAsync(KurulumBetigi, TimeSpan.FromMinutes(90), ct); }
        finally { _kilit.Release(); }
    }

    private async Task<Sonuc> CalistirAsync(string betik, TimeSpan zamanAsimi, CancellationToken ct)
    {
        try
        {
            // The exit code and stderr are used only when no JSON comes back, for the log entry
            // and the fallback message.
            var (cikti, hata, kod) = await PowerShellCalistirAsync(betik, zamanAsimi, ct);
            var json = JsonAyikla(cikti);
            // No JSON means the script did not reach its final line. Stderr, flattened by Kisalt,
            // is shown if present; otherwise a generic message points at the update service.
            if (json is null)
            {
                _logger.LogWarning("[GUNCELLEME] Beklenen JSON gelmedi. Kod={Kod} Hata={Hata}", kod, hata);
                return new Sonuc
                {
                    Mesaj = string.IsNullOrWhiteSpace(hata)
                        ? "Güncelleme sorgusu sonuç döndürmedi (Windows Update servisi kapalı olabilir)."
                        : Kisalt(hata)
                };
            }

            // Case-insensitive matching lets the script's lowercase keys (ok, pending, titles…)
            // bind to the PascalCase properties of BetikSonucu.
            var sonuc = JsonSerializer.Deserialize<BetikSonucu>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (sonuc is null) return new Sonuc { Mesaj = "Güncelleme sonucu okunamadı." };

            // Null titles or message are replaced, so callers never see null in Basliklar or
            // Mesaj.
            return new Sonuc
            {
                Basarili = sonuc.Ok,
                Bekleyen = sonuc.Pending,
                Kritik = sonuc.Critical,
                Kurulan = sonuc.Installed,
                YenidenBaslatmaGerekli = sonuc.Reboot,
                Basliklar = sonuc.Titles ?? new List<string>(),
                Mesaj = sonuc.Message ?? ""
            };
        }
        catch (OperationCanceledException)
        {
            // Reached when the linked timeout fires or the caller's token is cancelled (including
            // while reading output). Both cases give the same timeout message.
            return new Sonuc { Mesaj = "İşlem zaman aşımına uğradı." };
        }
        catch (Exception ex)
        {
            // Covers other failures, such as powershell.exe failing to start. The exception is
            // logged and its text is passed through HataCevirici.Turkce into Mesaj.
            _logger.LogError(ex, "[GUNCELLEME] Çalıştırılamadı");
            return new Sonuc { Mesaj = "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex) };
        }
    }

    /// <summary>PowerShell betiğini UTF-16 base64 olarak verir (tırnak/özel karakter sorunu yok).</summary>
    internal static async Task<(string Cikti, string Hata, int Kod)> PowerShellCalistirAsync(
        string betik, TimeSpan zamanAsimi, CancellationToken ct)
    {
        // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        // The script's quotes, newlines and non-ASCII letters therefore need no escaping on the
        // command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(betik));
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Process.Start can return null. Turning that into an exception lets CalistirAsync report
        // it through its general catch.
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("powershell.exe başlatılamadı.");

        // Both stream reads start before waiting for exit. A child that fills an unread pipe
        // buffer blocks and would never exit.
        var ciktiGorev = p.StandardOutput.ReadToEndAsync(ct);
        var hataGorev = p.StandardError.ReadToEndAsync(ct);

        // The timer token cancels itself after zamanAsimi. The linked source cancels when either
        // the timer or the caller's token fires.
        using var zamanlayici = new CancellationTokenSource(zamanAsimi);
        using var birlesik = CancellationTokenSource.CreateLinkedTokenSource(ct, zamanlayici.Token);
        try
        {
            await p.WaitForExitAsync(birlesik.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed because the script starts children such as netsh. Errors
            // are ignored because the process can exit between the HasExited check and Kill.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            // Rethrowing hands the cancellation to CalistirAsync, which turns it into the timeout
            // result.
            throw;
        }

        // Once the process has exited its pipes close, so these awaits return the complete output.
        var cikti = await ciktiGorev;
        var hata = await hataGorev;
        return (cikti, hata, p.ExitCode);
    }

    /// <summary>
    /// Returns the text from the first '{' to the last '}' inclusive, dropping anything PowerShell
    /// printed around the JSON. Example: "WARNING x\n{\"ok\":true}\n" gives {"ok":true}. Blank
    /// output, no '{', or a last '}' before the first '{' gives null.
    /// </summary>
    private static string? JsonAyikla(string cikti)
    {
        if (string.IsNullOrWhiteSpace(cikti)) return null;
        var bas = cikti.IndexOf('{');
        var son = cikti.LastIndexOf('}');
        if (bas < 0 || son <= bas) return null;
        return cikti[bas..(son + 1)];
    }

    /// <summary>Ham hata metnini tek satıra indirip en çok 500 karaktere kısaltır.</summary>
    private static string Kisalt(string metin)
    {
        // CR and LF are each replaced by a space, so "a\r\nb" becomes "a  b". The ends are then
        // trimmed and the text is cut to its first 500 characters.
        var temiz = metin.Replace("\r", " ").Replace("\n", " ").Trim();
        return temiz.Length <= 500 ? temiz : temiz[..500];
    }

    /// <summary>
    /// Result returned to callers. The defaults are false, zero, an empty list and an empty
    /// message, so the error results above only need to set Mesaj.
    /// </summary>
    public sealed class Sonuc
    {
        public bool Basarili { get; set; }
        public int Bekleyen { get; set; }
        public int Kritik { get; set; }
        public int Kurulan { get; set; }
        public bool YenidenBaslatmaGerekli { get; set; }
        public List<string> Basliklar { get; set; } = new();
        public string Mesaj { get; set; } = "";
    }

    /// <summary>
    /// Mirrors the JSON keys the scripts write. Titles and Message are nullable because a key
    /// absent from the JSON leaves them null; the mapping in CalistirAsync replaces those nulls.
    /// </summary>
    private sealed class BetikSonucu
    {
        public bool Ok { get; set; }
        public int Pending { get; set; }
        public int Critical { get; set; }
        public int Installed { get; set; }
        public bool Reboot { get; set; }
        public List<string>? Titles { get; set; }
        public string? Message { get; set; }
    }
}
