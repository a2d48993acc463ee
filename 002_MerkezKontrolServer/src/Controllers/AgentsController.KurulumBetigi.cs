/*
 * Builds and returns a PowerShell script that installs, repairs or updates the Windows agent
 * service, with the server address, agent secret, facility code, certificate thumbprint and root
 * certificate written into placeholders. The action picks the address from the query or a
 * fallback, validates it, and reads the stored agent secret. It then lets the scope helper replace
 * or reject that secret, so no text is produced for a caller it rejects. When run, the script
 * exits early if the agent is healthy and was checked within 24 hours; otherwise it downloads the
 * agent executable, rewrites its configuration, recreates the service and waits until it reports
 * Running.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Text.Json;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Models;
using Microsoft.AspNetCore.Authorization;
using MerkezKontrol.Server.Security;

namespace MerkezKontrol.Server.Controllers;

/// <summary>Tek karede Windows/Linux ajan kurulum betikleri. Ajan kurulumu veri yazar/okur -> kurulum+izleme izni.</summary>
public sealed partial class AgentsController : ControllerBase


{
    /// <summary>
    /// GET endpoint gated by the "deploy.manual" permission attribute. Both injected services are
    /// declared with null defaults and are handed unchanged to the helpers below: the scope service
    /// goes to the secret selection, and the certificate resolver goes to the thumbprint and
    /// root-certificate lookups. The query string therefore controls only the address and the
    /// facility. Everything else written into the script comes from server-side data.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("install-script")]
    [RequirePermission("deploy.manual")]
    public async Task<IActionResult> GetInstallScript(
        [FromQuery] string? serverUrl,
        [FromQuery] string? tesis,
        // Yetkili tesisin KENDI ajan secret'i (yaygin dagitim script'i icin).
        // Yoksa boylece Admin'in global secret'i calisanlara dagitilamaz.
        [FromServices] KapsamServisi? kapsam = null,
        // Sunucunun basildigi (parmak izi, Subject/SAN) - script'in sertifikayi
        // sabitlemek bosu bosuna herkese sormadan dosyaya gomulsun.
        [FromServices] ServerCertificateResolver? sertifikaCozucu = null)
    {
        // A non-empty query value is used exactly as sent. Null and "" both fall through to the
        // stored address, so "?serverUrl=" behaves like omitting the parameter. A value of only
        // spaces is not empty, so it skips the fallback and is left to the validity check below.
        var effectiveUrl = serverUrl;
        if (string.IsNullOrEmpty(effectiveUrl))
        {
            // Merkezi ayarlardan kamuya acik sunucu adresi
            effectiveUrl = await GetServerUrl();
        }

        // The check runs after the fallback, so an address taken from settings is validated too.
        // This value becomes $ServerUrl in the script, where [Uri] parses it for the host and port
        // of the reachability test and it prefixes every API call. A rejected value returns 400
        // before the secret is read.
        if (!SunucuAdresiGecerliMi(effectiveUrl)) return BadRequest(new { Hata = "Gecersiz sunucu adresi." });

        // Ajanin kiracisini belirle: secret GLOBAL degil TESISE ozgu, panel hesap tablosu
        // uzerinden akan yaygin dagitim script'i asla Admin'in global secret'ini calisanlara vermez.
        var agentSecret = await AuthSeedService.GetAgentSecretAsync(_db);
        (agentSecret, var kurHata) = await KurulumAnahtariAsync(agentSecret, tesis, kapsam);
        // The stored secret is read first and then passed, with the raw facility value and the
        // scope service, to KurulumAnahtariAsync. That call returns the secret to embed, which may
        // differ from the stored one, and an error text. Any non-null error text ends the request
        // with 403 carrying that text, so no script is produced for that caller.
        if (kurHata is not null) return StatusCode(403, new { Hata = kurHata });
        // An empty or whitespace secret is refused with 500 instead of being embedded. The script
        // sends the secret as the X-Agent-Secret header on the version and download calls, and
        // also writes it into the agent's appsettings.json.
        if (string.IsNullOrWhiteSpace(agentSecret))
            return StatusCode(500, new { Hata = "Ajan anahtari olusturulamadi. Sunucu logunu kontrol edin." });

        // Raw string literal: the closing quotes set how much indentation is removed, so each line
        // reaches the client 8 columns further left. That puts the closing '@ of the embedded
        // Add-Type here-string at column 0, where PowerShell requires it; indenting the closing
        // quotes differently would shift it and break the script. The health checks at the fast
        // exit and at step 2 compare the installed config against the URL, secret and thumbprint.
        // The executable is written to a ".new" file and kept only if it is at least 1048576
        // bytes. Before the process is killed, the service's restart-on-failure actions are
        // cleared and it is set to disabled.
        var script = """
        # MerkezKontrol Agent - Kurulum / Guncelleme Scripti
        #
        # -Arkaplan: scriptin kendini arka plana alirken kullandigi ic parametre.
        #            Elle calistirirken VERILMEZ.
        # -SertifikaParmakIzi: sunucu sertifikasini (ya da onu imzalayan CA'yi) tanimayan
        #            makineler icin. Verilen parmak izi kabul edilir ve AYNI deger ajanin
        #            yapilandirmasina da yazilir - yoksa kurulum bitse bile ajan
        #            baglanamaz. Dogru degeri kurulum basarisiz oldugunda ekrana yazar.
        #            SUNUCU KENDI SERTIFIKASINI URETTIYSE bu deger asagiya KENDILIGINDEN
        #            yazilir: etki alani (GPO) olmayan kurumlarda kok sertifikayi her
        #            makineye kurmak gerekmesin diye. Kurumun/kamunun CA'sindan alinmis
        #            bir sertifikada bos birakilir - orada sabitleme yanlis olurdu.
        #            CLOUDFLARE TUNNEL kipinde de BOS birakilir: ajan sunucunun degil
        #            Cloudflare'in sertifikasini gorur, sabitleme hicbir zaman tutmaz.
        #
        # Yonetici olarak elle ya da GPO "Bilgisayar Yapilandirmasi > Baslangic Scriptleri"
        # olarak (SYSTEM yetkisiyle) calistirilabilir. Paylasima (SMB) ihtiyac duymaz;
        # ajani sunucudan HTTP(S) ile indirir.
        #
        # Her acilista calissa bile:
        #   - surum ve yapilandirma dogruysa hicbir sey indirmez, sadece servis durmussa baslatir,
        #   - eski surum ya da eksik/yanlis yapilandirma varsa mevcut ajanin uzerine yazar.
        param([switch]$Arkaplan, [string]$SertifikaParmakIzi = '__SERT_PARMAK__')

        $ErrorActionPreference = 'Stop'
        $InstallDir = 'C:\MerkezKontrol'
        $ServerUrl = '__SERVER_URL__'
        $AgentSecret = '__AGENT_SECRET__'
        # Tesis kodu: bu scriptle kurulan bilgisayarlar bu tesise yerlesir. Bos ise sunucu
        # IP/ad/OU kurallarina bakar; o da tutmazsa bilgisayar "Atanmamis" kalir.
        $Tesis = '__TESIS__'
        # Kok sertifika: sunucu kurulumun KENDI kokunu kullaniyorsa o kokun ACIK
        # sertifikasi (base64) buraya gomulur ve makinenin guvenilen kok deposuna
        # eklenir: eski ajanlar (2.28.60 ve oncesi) kok olmadan baglanamaz, panel de
        # tarayicida uyarisiz acilir. Kurumun kendi sertifikasinda bos; depoya dokunulmaz.
        $KokSertifika = '__KOK_SERT__'
        $SvcName = 'MerkezKontrol Agent'
        $ExePath = "$InstallDir\MerkezKontrol.Agent.exe"
        $CfgPath = "$InstallDir\appsettings.json"
        $DownloadUrl = "$ServerUrl/api/Agents/agent-download"
        # Indirme uclari ajan anahtari ister (anonim indirme kapatildi)
        $Headers = @{ 'X-Agent-Secret' = $AgentSecret }

        # Eski .NET surumlerinde Tls12 sabiti bulunmayabilir; sabit kodlamak yerine deneyip geciyoruz.
        try { [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor 3072 } catch { }

        # VEKIL SUNUCU: makineye GPO ile proxy tanimliysa .NET onu kullanir ve ic
        # sunucuya ulasamaz. Asagidaki TCP testi DOGRUDAN baglandigi icin gecer, HTTP
        # cagrisi patlar - "ag var ama kurulmuyor" gorunur. Sunucu ic agda oldugu icin
        # indirmeyi dogrudan yapiyoruz.
        try { [Net.WebRequest]::DefaultWebProxy = $null } catch { }

        # SERTIFIKA SABITLEME - yalnizca -SertifikaParmakIzi verildiginde.
        # DIKKAT: buraya SCRIPTBLOCK konulamaz. Geri cagri istegin kendi is
        # parcacuginda kosar ve "There is no Runspace available to run scripts in this
        # thread" ile patlar; sonucta sertifikasi SAGLAM makinelerde bile HTTPS kopar.
        # Bu yuzden derlenmis (Add-Type) bir dogrulayici kullaniyoruz. Parmak izi
        # verilmemisse hicbir sey kurulmaz: varsayilan dogrulama aynen gecerlidir.
        if ($SertifikaParmakIzi) {
            try {
                if (-not ('MkSertifikaDenetimi' -as [type])) {
                    Add-Type @'
        using System;
        using System.Net;
        using System.Net.Security;
        using System.Security.Cryptography.X509Certificates;
        public static class MkSertifikaDenetimi {
            public static string[] Beklenen = new string[0];
            public static bool Dogrula(object gonderen, X509Certificate sertifika,
                                       X509Chain zincir, SslPolicyErrors hatalar) {
                if (hatalar == SslPolicyErrors.None) return true;
                if (Beklenen.Length == 0 || sertifika == null) return false;
                // Zincirdeki HERHANGI bir sertifika (sunucu ya da onu imzalayan CA)
                // eslesirse kabul: CA parmak izi yazilirsa sunucu sertifikasi
                // yenilendiginde makinelerde degisiklik gerekmez.
                if (zincir != null) {
                    bool imzaSaglam = true;
                    foreach (X509ChainElement oge in zincir.ChainElements)
                        foreach (X509ChainStatus d in oge.ChainElementStatus)
                            if ((d.Status & X509ChainStatusFlags.NotSignatureValid) != 0) imzaSaglam = false;
                    if (imzaSaglam)
                    foreach (X509ChainElement oge in zincir.ChainElements)
                        foreach (string b in Beklenen)
                            if (string.Equals(oge.Certificate.GetCertHashString(), b,
                                              StringComparison.OrdinalIgnoreCase)) return true;
                }
                foreach (string b in Beklenen)
                    if (string.Equals(sertifika.GetCertHashString(), b,
                                      StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }
        '@
                }
                [MkSertifikaDenetimi]::Beklenen = @($SertifikaParmakIzi.Split(@(',', ';')) |
                    ForEach-Object { $_.Replace(' ', '').Replace(':', '').Trim().ToUpper() } |
                    Where-Object { $_.Length -gt 0 })
                $yontem = [MkSertifikaDenetimi].GetMethod('Dogrula')
                [Net.ServicePointManager]::ServerCertificateValidationCallback =
                    [Delegate]::CreateDelegate([Net.Security.RemoteCertificateValidationCallback], $yontem)
                Write-Host "[0/6] Sertifika parmak izi sabitlendi ($($SertifikaParmakIzi))."
            } catch {
                Write-Host "HATA: Sertifika sabitlemesi kurulamadi - $($_.Exception.Message)" -ForegroundColor Red
                Write-Host '  Parmak izi vermeden calistirin ya da CA sertifikasini makineye ekleyin.' -ForegroundColor Yellow
                exit 1
            }
        }

        # Sunucunun sertifikasini AYRI bir baglantiyla inceler. Buradaki geri cagri
        # AuthenticateAsClient ile AYNI is parcacuginda kostugu icin scriptblock
        # sorunsuz calisir (yukaridaki global geri cagriyla ayni durum degil).
        function SertifikayiIncele($sunucuAdi, $port) {
            $bilgi = @{ ParmakIzi = ''; Konu = ''; Veren = ''; Bitis = ''; Zincir = '' }
            $tcp = $null
            $ssl = $null
            try {
                $tcp = New-Object Net.Sockets.TcpClient
                $tcp.Connect($sunucuAdi, $port)
                $incele = {
                    param($g, $sertifika, $zincir, $hatalar)
                    if ($sertifika) {
                        $bilgi.ParmakIzi = $sertifika.GetCertHashString()
                        $bilgi.Konu = $sertifika.Subject
                        $bilgi.Veren = $sertifika.Issuer
                        $bilgi.Bitis = $sertifika.GetExpirationDateString()
                    }
                    if ($zincir -and $zincir.ChainStatus.Count -gt 0) {
                        $bilgi.Zincir = ($zincir.ChainStatus | ForEach-Object { $_.StatusInformation.Trim() }) -join '; '
                    }
                    if (-not $bilgi.Zincir) { $bilgi.Zincir = "$hatalar" }
                    return $true   # yalnizca inceleme; baglanti kullanilmayacak
                }
                $ssl = New-Object Net.Security.SslStream($tcp.GetStream(), $false, $incele)
                $ssl.AuthenticateAsClient($sunucuAdi)
            } catch { }
            finally {
                if ($ssl) { try { $ssl.Dispose() } catch { } }
                if ($tcp) { try { $tcp.Close() } catch { } }
            }
            return $bilgi
        }

        # Basarisiz bir HTTP cagrisinin sebebini SOYLER. Ham hata metni
        # ("Temel alinan baglanti kapatildi") kimseye bir sey anlatmiyordu.
        function AgHatasiniAnlat($istisna) {
            if ($ServerUrl -notlike 'https:*') { return $false }
            $bilgi = SertifikayiIncele $SunucuHost $SunucuPort
            if (-not $bilgi.ParmakIzi) { return $false }

            # Sertifika okunabiliyor ama istek patliyorsa sebep neredeyse her zaman
            # dogrulamadir: makine CA'yi tanimiyor ya da saat kaymis.
            Write-Host ''
            Write-Host 'SEBEP: Sunucu sertifikasi bu makinede DOGRULANAMIYOR olabilir.' -ForegroundColor Red
            Write-Host "  Sertifika  : $($bilgi.Konu)" -ForegroundColor Yellow
            Write-Host "  Veren (CA) : $($bilgi.Veren)" -ForegroundColor Yellow
            Write-Host "  Gecerlilik : $($bilgi.Bitis)" -ForegroundColor Yellow
            Write-Host "  Parmak izi : $($bilgi.ParmakIzi)" -ForegroundColor Yellow
            if ($bilgi.Zincir) { Write-Host "  Dogrulama  : $($bilgi.Zincir)" -ForegroundColor Yellow }
            Write-Host "  Makine saati: $(Get-Date -Format 'dd.MM.yyyy HH:mm') (saat kaymasi da ayni hatayi verir)" -ForegroundColor Yellow
            Write-Host ''
            Write-Host '  Cozum 1 (onerilen): CA sertifikasini bu makinenin "Guvenilen Kok' -ForegroundColor Yellow
            Write-Host '    Sertifika Yetkilileri" deposuna ekleyin (domainde GPO ile dagitilir).' -ForegroundColor Yellow
            Write-Host '  Cozum 2: parmak izini sabitleyerek calistirin (ajana da yazilir):' -ForegroundColor Yellow
            Write-Host "    powershell -ExecutionPolicy Bypass -File kur-agent.ps1 -SertifikaParmakIzi $($bilgi.ParmakIzi)" -ForegroundColor Cyan
            return $true
        }

        # Invoke-WebRequest / ConvertFrom-Json PowerShell 3.0 ile geldi. Eski makinelerde
        # (Windows 7 + PowerShell 2.0) script calismaz; sessizce basarisiz olmak yerine soyluyoruz.
        if ($PSVersionTable.PSVersion.Major -lt 3) {
            Write-Host ''
            Write-Host "HATA: PowerShell $($PSVersionTable.PSVersion) destekleniyor degil (en az 3.0 gerekir)." -ForegroundColor Red
            Write-Host '  Bu makine icin panelden kurulum paketini (.zip) indirip kur.bat kullanin;' -ForegroundColor Yellow
            Write-Host '  kur.bat PowerShell gerektirmez.' -ForegroundColor Yellow
            exit 1
        }

        # GPO ile calistiginda ekran yoktur: ne oldugunu anlamak icin her sey dosyaya yazilir.
        # "Script GPO'ya ekli ama ajan dusmedi" durumunda ILK bakilacak yer burasi:
        #   Get-Content C:\Windows\Temp\mk-kurulum.log -Tail 40
        # Dosya YOKSA script hic calismamistir (GPO tarafi); VARSA hangi adimda kaldigi gorunur.
        $LogYolu = Join-Path $env:windir 'Temp\mk-kurulum.log'
        $KayitAcik = $false
        try {
            if ((Test-Path $LogYolu) -and ((Get-Item $LogYolu).Length -gt 1MB)) { Remove-Item $LogYolu -Force }
            Start-Transcript -Path $LogYolu -Append -ErrorAction Stop | Out-Null
            $KayitAcik = $true
        } catch {
            try { Add-Content -Path $LogYolu -Value "$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')  Script basladi (transcript desteklenmiyor)" } catch { }
        }

        $KilitDosyasi = Join-Path $env:windir 'Temp\mk-kurulum.kilit'

        function Bitir($kod) {
            if ($Arkaplan) { Remove-Item $KilitDosyasi -Force -ErrorAction SilentlyContinue }
            if ($KayitAcik) { try { Stop-Transcript | Out-Null } catch { } }
            exit $kod
        }

        Write-Host '============================================' -ForegroundColor Cyan
        Write-Host '  MerkezKontrol Agent Kurulum (PowerShell)' -ForegroundColor Cyan
        Write-Host '============================================' -ForegroundColor Cyan
        Write-Host "Zaman: $(Get-Date -Format 'dd.MM.yyyy HH:mm:ss')  Makine: $env:COMPUTERNAME  Hesap: $env:USERNAME"
        Write-Host "PowerShell: $($PSVersionTable.PSVersion)  Kayit: $LogYolu"


        # Yonetici degilse devam etmek anlamsiz: klasor izinleri ayarlanamaz, servis kurulamaz.
        # GPO ile calisirken SYSTEM oldugu icin bu kontrol sorunsuz gecer.
        $kimlik = [Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()
        if (-not $kimlik.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
            Write-Host ''
            Write-Host 'HATA: Bu script yonetici yetkisiyle calistirilmalidir.' -ForegroundColor Red
            Write-Host '  Elle calistiriyorsaniz: PowerShell uzerine sag tik -> Yonetici olarak calistir' -ForegroundColor Yellow
            Write-Host '  GPO ile dagitiyorsaniz: gorev SYSTEM olarak calismalidir.' -ForegroundColor Yellow
            exit 1
        }

        # KOK SERTIFIKA - hizli cikistan ONCE: ajan zaten kuruluysa betik asagida hic
        # is yapmadan cikar; kok sertifika istenmisse o makinede de eklenmeli. Aga
        # dokunmaz (sertifika betigin icinde), zaten ekliyse hicbir sey yapmaz.
        if ($KokSertifika) {
            try {
                $kok = New-Object Security.Cryptography.X509Certificates.X509Certificate2(,[Convert]::FromBase64String($KokSertifika))
                $depo = New-Object Security.Cryptography.X509Certificates.X509Store('Root', 'LocalMachine')
                $depo.Open('ReadWrite')
                try {
                    if ($depo.Certificates | Where-Object { $_.Thumbprint -eq $kok.Thumbprint }) {
                        Write-Host "[0/6] Kok sertifika zaten guvenilen depoda ($($kok.Thumbprint))."
                    } else {
                        $depo.Add($kok)
                        Write-Host "[0/6] Kok sertifika guvenilen kok deposuna eklendi: $($kok.Subject) ($($kok.Thumbprint))."
                    }
                } finally { $depo.Close() }
            } catch {
                # Kurulumu DURDURMAZ: ajan icin gerekli degil, yalnizca tarayici uyarisini kaldirir.
                Write-Host "UYARI: Kok sertifika eklenemedi - $($_.Exception.Message)" -ForegroundColor Yellow
            }
        }

        # HIZLI CIKIS: her acilista sunucuya sormak Windows'un acilisini yavaslatiyordu
        # (baslangic scriptleri senkron calisir, Windows bitmesini bekler). Ajan kurulu,
        # calisiyor ve yapilandirmasi dogruysa ve son 24 saat icinde kontrol edilmisse
        # AGA HIC DOKUNMADAN cikiyoruz. Surum guncellemesi zaten sunucudan otomatik gelir;
        # bu scriptin isi ilk kurulum ve onarim.
        $IsaretDosyasi = Join-Path $InstallDir '.son-kontrol'
        $SvcHizli = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
        if ($SvcHizli -and $SvcHizli.Status -eq 'Running' -and (Test-Path $ExePath) -and (Test-Path $CfgPath) -and (Test-Path $IsaretDosyasi)) {
            $yas = (Get-Date) - (Get-Item $IsaretDosyasi).LastWriteTime
            $cfgTamamHizli = $false
            try {
                $c = Get-Content $CfgPath -Raw | ConvertFrom-Json
                # Parmak izi de karsilastirilir: yalnizca KOK parmak izi sabitlenmis eski
                # kurulumlar (kok o makinede yoksa baglanamiyorlar) yeni betikle duzelsin.
                $cfgTamamHizli = ($c.Agent.ServerUrl -eq $ServerUrl) -and ($c.Agent.Secret -eq $AgentSecret) -and
                    ("$($c.Agent.CertificateThumbprint)" -eq "$SertifikaParmakIzi")
            } catch { }
            if ($cfgTamamHizli -and $yas.TotalHours -lt 24) {
                Write-Host ("[0/6] Ajan calisiyor ve son kontrol {0:N1} saat once yapilmis; islem yok." -f $yas.TotalHours)
                Bitir 0
            }
        }

        # ACILISI BEKLETME: buraya geldiysek yapilacak is var (ilk kurulum, surum
        # guncellemesi ya da onarim). Baslangic scriptleri SENKRON calisir; indirme ve
        # servis kurulumu burada yapilsa Windows bitmesini bekler, ayrica sirayla
        # calisan diger scriptler de gecikir. Bu yuzden script kendini arka plana alip
        # hemen cikar: acilis zinciri bloke olmaz, is arkada tamamlanir.
        if (-not $Arkaplan -and -not [Environment]::UserInteractive -and $PSCommandPath) {
            try {
                # Yerel kopyadan calisir: SYSVOL baglantisi kopsa bile is yarida kalmasin
                $YerelKopya = Join-Path $env:windir 'Temp\mk-kur-arkaplan.ps1'
                Copy-Item -LiteralPath $PSCommandPath -Destination $YerelKopya -Force
                $psExe = Join-Path $env:windir 'System32\WindowsPowerShell\v1.0\powershell.exe'
                Start-Process -FilePath $psExe -WindowStyle Hidden -ArgumentList @(
                    '-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', "`"$YerelKopya`"", '-Arkaplan'
                ) | Out-Null
                Write-Host '[0/6] Yapilacak is var; kurulum ARKA PLANDA baslatildi, acilis bekletilmiyor.'
                Write-Host "      Sonucu $LogYolu dosyasindan izleyebilirsiniz."
                Bitir 0
            } catch {
                Write-Host "[0/6] Arka plana alinamadi, islem burada surecek: $($_.Exception.Message)" -ForegroundColor Yellow
            }
        }

        # Arka planda tek ornek calissin: her acilista ust uste kurulum baslamasin
        if ($Arkaplan) {
            if (Test-Path $KilitDosyasi) {
                $eskiPid = $null
                try { $eskiPid = (Get-Content $KilitDosyasi -ErrorAction Stop | Select-Object -First 1) -as [int] } catch { }
                if ($eskiPid -and (Get-Process -Id $eskiPid -ErrorAction SilentlyContinue)) {
                    Write-Host "[0/6] Baska bir kurulum zaten calisiyor (PID $eskiPid), cikiliyor."
                    if ($KayitAcik) { try { Stop-Transcript | Out-Null } catch { } }
                    exit 0
                }
            }
            try { Set-Content -Path $KilitDosyasi -Value $PID -Force } catch { }
        }

        # Baslangic scriptleri acilista bazen ag hazir olmadan calisir; hem HTTPS indirmesi
        # hem SYSVOL erisimi o anda basarisiz olur. Sunucu portu acilana kadar 60 sn beklenir.
        $SunucuHost = ([Uri]$ServerUrl).Host
        $SunucuPort = ([Uri]$ServerUrl).Port
        $agHazir = $false
        for ($deneme = 1; $deneme -le 12; $deneme++) {
            try {
                $t = New-Object Net.Sockets.TcpClient
                $t.Connect($SunucuHost, $SunucuPort)
                if ($t.Connected) { $agHazir = $true }
                $t.Close()
            } catch { }
            if ($agHazir) { break }
            Write-Host "[0/6] Sunucuya ulasilamadi, ag bekleniyor ($deneme/12)..." -ForegroundColor Yellow
            Start-Sleep -Seconds 5
        }
        if (-not $agHazir) {
            Write-Host "HATA: $SunucuHost`:$SunucuPort adresine ulasilamadi (60 saniye beklendi)." -ForegroundColor Red
            Write-Host '  Baslangic scripti ag hazir olmadan calismis olabilir. GPO ayari:' -ForegroundColor Yellow
            Write-Host '  Bilgisayar Yapilandirmasi > Ilkeler > Yonetim Sablonlari > Sistem > Oturum Acma >' -ForegroundColor Yellow
            Write-Host '  "Bilgisayar baslangicinda ve oturum acmada her zaman agi bekle" = Etkin' -ForegroundColor Yellow
            Bitir 1
        }
        Write-Host "[0/6] Sunucuya erisim tamam ($SunucuHost`:$SunucuPort)."

        $AgentCfg = @{ ServerUrl = $ServerUrl; Secret = $AgentSecret }
        if ($Tesis) { $AgentCfg['Tesis'] = $Tesis }
        # Parmak izi AJANA da yazilmali: yoksa kurulum biter ama ajan sunucuya
        # baglanamaz - kurulmus gorunen, calismayan ajan.
        if ($SertifikaParmakIzi) { $AgentCfg['CertificateThumbprint'] = $SertifikaParmakIzi }
        $Settings = @{
            Logging = @{ LogLevel = @{ Default = 'Information'; 'Microsoft.Hosting.Lifetime' = 'Information' } }
            Agent = $AgentCfg
        } | ConvertTo-Json -Depth 3

        # 1. Sunucudaki ajan surumunu sor
        $Latest = $null
        try {
            # -UseBasicParsing KULLANILMAZ: Invoke-RestMethod bu parametreyi tanimiyor ve
            # "A parameter cannot be found" hatasi veriyor. Surum sorulamayinca script her
            # calismada 74 MB'lik exe'yi bastan indiriyordu.
            $Latest = (Invoke-RestMethod -Uri "$ServerUrl/api/Agents/latest-version" -Headers $Headers -TimeoutSec 30).Version
            Write-Host "[1/6] Sunucudaki ajan surumu: $Latest"
            # Bir sonraki acilista hizli cikis icin: kontrol edildigi an isaretlenir
            try {
                New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
                Set-Content -Path $IsaretDosyasi -Value (Get-Date -Format 'o') -Force
            } catch { }
        } catch {
            # Anahtar eskiyse indirme de kesin basarisiz olur: burada durup NET konusuyoruz.
            # (Eskiden yalnizca uyari yazilip devam ediliyordu; script indirme adiminda
            #  ham bir istisnayla oluyor, GPO ile calistiginda ekrana da hicbir sey dusmuyordu.
            #  Geride BOS bir C:\MerkezKontrol klasoru kaliyordu.)
            $kod = $null
            try { $kod = [int]$_.Exception.Response.StatusCode } catch { }
            if ($kod -eq 401 -or $kod -eq 403) {
                Write-Host "HATA: Sunucu ajan anahtarini reddetti (HTTP $kod)." -ForegroundColor Red
                Write-Host '  Bu scriptteki anahtar sunucudaki ile ayni degil. Panelden scripti' -ForegroundColor Yellow
                Write-Host '  yeniden indirip GPO/NETLOGON kopyalarinin uzerine yazin:' -ForegroundColor Yellow
                Write-Host '  Panel > Manuel Dagitim > Secenek 4 > kur-agent.ps1 indir' -ForegroundColor Yellow
                Bitir 1
            }
            Write-Host "[1/6] UYARI: Sunucu surumu sorulamadi - $($_.Exception.Message)" -ForegroundColor Yellow
            # Sertifika sorunuysa indirme de kesin patlar: burada durup sebebi soyluyoruz.
            if (AgHatasiniAnlat $_) { Bitir 1 }
        }

        # 2. Zaten guncel mi? (GPO ile her acilista calisabilsin diye gereksiz indirme yapilmaz)
        $Svc = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
        if ($Svc -and $Latest -and (Test-Path $ExePath) -and (Test-Path $CfgPath)) {
            $Kurulu = (Get-Item $ExePath).VersionInfo.FileVersion
            $CfgTamam = $false
            try {
                $Cfg = Get-Content $CfgPath -Raw | ConvertFrom-Json
                $CfgTamam = ($Cfg.Agent.ServerUrl -eq $ServerUrl) -and ($Cfg.Agent.Secret -eq $AgentSecret) -and
                    ("$($Cfg.Agent.CertificateThumbprint)" -eq "$SertifikaParmakIzi")
            } catch { }
            if ($Kurulu -eq $Latest -and $CfgTamam) {
                if ($Svc.Status -ne 'Running') {
                    # Yarida kalmis bir kurulum servisi devre disi birakmis olabilir; otomatige cevir
                    & sc.exe config $SvcName start= auto | Out-Null
                    Start-Service -Name $SvcName -ErrorAction SilentlyContinue
                    Write-Host "[2/6] Ajan guncel ($Kurulu); durmus olan servis baslatildi."
                } else {
                    Write-Host "[2/6] Ajan guncel ($Kurulu) ve calisiyor, islem yapilmadi."
                }
                Bitir 0
            }
            Write-Host "[2/6] Mevcut ajanin uzerine yazilacak (kurulu: $Kurulu, sunucu: $Latest, yapilandirma dogru: $CfgTamam)"
        } else {
            Write-Host '[2/6] Temiz kurulum yapilacak.'
        }

        # 3. Mevcut servisi durdur. Kurtarma politikasi temizlenmeden surec oldurulurse
        #    Windows servisi kendiliginden yeniden baslatir ve dosya kilitli kalir.
        if ($Svc) {
            Write-Host '[3/6] Mevcut servis durduruluyor...'
            & sc.exe failure $SvcName reset= 0 actions= "" | Out-Null
            # Devre disi birakmak kurtarma politikasini kesin olarak etkisiz kilar: SCM devre disi
            # servisi yeniden baslatmaz. (Servis zaten asagida silinip yeniden olusturuluyor.)
            & sc.exe config $SvcName start= disabled | Out-Null
            Stop-Service -Name $SvcName -Force -ErrorAction SilentlyContinue
            for ($i = 0; $i -lt 20; $i++) {
                Start-Sleep -Seconds 1
                $s = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
                if (-not $s -or $s.Status -eq 'Stopped') { break }
            }
        } else {
            Write-Host '[3/6] Durdurulacak servis yok.'
        }
        Get-Process -Name 'MerkezKontrol.Agent' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
        Start-Sleep -Seconds 2

        # 4. Klasor ve izinler
        Write-Host '[4/6] Kurulum klasoru hazirlaniyor...'
        New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
        # Klasor C:\ altinda oldugu icin varsayilan izinlerle siradan kullanici icine yazabilir;
        # servis binary'si burada durdugu icin yetki yukseltmeye acik. Izinleri daraltiyoruz.
        # Grup adlari yerine SID kullanilir: Turkce Windows'ta "Administrators"/"Users" cozulmez.
        #   *S-1-5-18 = SYSTEM | *S-1-5-32-544 = Yoneticiler | *S-1-5-32-545 = Kullanicilar
        & icacls.exe $InstallDir /inheritance:r /grant '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-32-545:(OI)(CI)RX' | Out-Null
        if ($LASTEXITCODE -ne 0) {
            # Sessizce gecilirse klasor varsayilan izinlerde kalir: siradan kullanici servis
            # exe'sinin ustune yazabilir (yetki yukseltme). Bu yuzden kurulumu durduruyoruz.
            Write-Host "HATA: Kurulum klasorunun izinleri ayarlanamadi ($InstallDir)." -ForegroundColor Red
            Write-Host '  Klasor baska bir surec tarafindan kullaniliyor olabilir ya da yetki yetersiz.' -ForegroundColor Yellow
            Bitir 1
        }

        # 5. Ajani indir ve yapilandirmayi yaz
        $Arch = if ([Environment]::Is64BitOperatingSystem) { '' } else { '?arch=x86' }
        Write-Host "[5/6] Ajan indiriliyor (mimari: $(if ($Arch) { '32-bit' } else { '64-bit' }))..."
        $Tmp = "$ExePath.new"
        try {
            Invoke-WebRequest -Uri "$DownloadUrl$Arch" -Headers $Headers -OutFile $Tmp -UseBasicParsing
        } catch {
            $kod = $null
            try { $kod = [int]$_.Exception.Response.StatusCode } catch { }
            Write-Host "HATA: Ajan indirilemedi$(if ($kod) { " (HTTP $kod)" })." -ForegroundColor Red
            if ($kod -eq 401 -or $kod -eq 403) {
                Write-Host '  Ajan anahtari sunucudaki ile ayni degil: scripti panelden yeniden' -ForegroundColor Yellow
                Write-Host '  indirip GPO/NETLOGON kopyalarinin uzerine yazin.' -ForegroundColor Yellow
            } else {
                Write-Host "  $($_.Exception.Message)" -ForegroundColor Yellow
                [void](AgHatasiniAnlat $_)
            }
            Remove-Item $Tmp -Force -ErrorAction SilentlyContinue
            if ($Svc) { & sc.exe config $SvcName start= auto | Out-Null; Start-Service -Name $SvcName -ErrorAction SilentlyContinue }
            Bitir 1
        }
        # Yarim/hatali indirme mevcut calisan ajani bozmasin
        if ((Get-Item $Tmp).Length -lt 1048576) {
            Remove-Item $Tmp -Force -ErrorAction SilentlyContinue
            if ($Svc) { & sc.exe config $SvcName start= auto | Out-Null; Start-Service -Name $SvcName -ErrorAction SilentlyContinue }
            throw 'Indirilen ajan dosyasi gecersiz (beklenenden kucuk). Kurulum iptal edildi.'
        }
        Move-Item -Path $Tmp -Destination $ExePath -Force
        $Settings | Out-File -FilePath $CfgPath -Encoding utf8 -Force

        # 6. Servisi (yeniden) olustur ve baslat
        Write-Host '[6/6] Servis olusturuluyor ve baslatiliyor...'
        if (Get-Service -Name $SvcName -ErrorAction SilentlyContinue) {
            & sc.exe delete $SvcName | Out-Null
            Start-Sleep -Seconds 2
        }
        & sc.exe create $SvcName binPath= $ExePath start= auto DisplayName= 'Hilamma Ajan' | Out-Null
        if ($LASTEXITCODE -ne 0) {
            Write-Host "HATA: Servis olusturulamadi (sc.exe cikis kodu $LASTEXITCODE)." -ForegroundColor Red
            Bitir 1
        }
        & sc.exe description $SvcName 'Hilamma - kurumsal merkezi kontrol sistemi ajani (Elbedor Danismanlik ve Yazilim)' | Out-Null
        & sc.exe failure $SvcName reset= 86400 actions= restart/10000/restart/10000/restart/30000 | Out-Null
        Start-Service -Name $SvcName -ErrorAction SilentlyContinue

        # SONUCU DOGRULA. Eskiden buraya gelen HER durumda "Kurulum tamamlandi!"
        # yaziliyordu: antivirus indirilen exe'yi karantinaya alsa ya da servis
        # baslamasa bile ayni yazi cikiyor, kimse fark etmiyordu.
        $Tamam = $false
        for ($i = 0; $i -lt 15; $i++) {
            Start-Sleep -Seconds 2
            if (-not (Test-Path $ExePath)) { break }
            $sv = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
            if ($sv -and $sv.Status -eq 'Running') { $Tamam = $true; break }
        }

        Write-Host ''
        if ($Tamam) {
            Write-Host '============================================' -ForegroundColor Green
            Write-Host '  Kurulum tamamlandi, servis CALISIYOR.' -ForegroundColor Green
            Write-Host "  Sunucu: $ServerUrl" -ForegroundColor Green
            Write-Host "  Yol: $InstallDir" -ForegroundColor Green
            Write-Host '============================================' -ForegroundColor Green
            Bitir 0
        }

        Write-Host '============================================' -ForegroundColor Red
        Write-Host '  KURULUM TAMAMLANMADI' -ForegroundColor Red
        Write-Host '============================================' -ForegroundColor Red
        if (-not (Test-Path $ExePath)) {
            Write-Host "  Ajan dosyasi kayboldu: $ExePath" -ForegroundColor Yellow
            Write-Host '  EN OLASI SEBEP: antivirus / cihaz denetimi dosyayi karantinaya aldi.' -ForegroundColor Yellow
            Write-Host '  Antivirus ilkesinde C:\MerkezKontrol klasorunu haric tutun.' -ForegroundColor Yellow
        } else {
            $sv = Get-Service -Name $SvcName -ErrorAction SilentlyContinue
            $durum = if ($sv) { "$($sv.Status)" } else { 'servis yok' }
            Write-Host "  Servis durumu: $durum (Running bekleniyordu)." -ForegroundColor Yellow
            Write-Host '  Olay Goruntuleyici > Windows Gunlukleri > Sistem' -ForegroundColor Yellow
            Write-Host "  Ajanin kendi gunlugu: $InstallDir\agent-servis.log" -ForegroundColor Yellow
        }
        Bitir 1
        """;
        // Each placeholder is replaced with a plain ordinal string replace. Null results for the
        // facility, thumbprint and root certificate become "", which PowerShell treats as false.
        // For example, with no facility and no pinned thumbprint, $Tesis and the parameter default
        // are ''. The script then adds no Tesis or CertificateThumbprint key to the config,
        // installs no validation callback and skips the root-store block. In the health checks,
        // "$($c.Agent.CertificateThumbprint)" expands a missing key to "", so it still equals ""
        // and an unpinned install passes the comparison.
        var cikti = script
            .Replace("__SERVER_URL__", effectiveUrl)
            .Replace("__AGENT_SECRET__", agentSecret)
            .Replace("__TESIS__", TesisKoduTemizle(tesis) ?? "")
            .Replace("__SERT_PARMAK__", OtomatikParmakIzi(sertifikaCozucu, _config) ?? "")
            .Replace("__KOK_SERT__", KokSertifikaBase64(sertifikaCozucu, _config) ?? "");
        // The script is returned inline as UTF-8 plain text, not as a file attachment. The
        // script's own help messages assume it is saved and run as kur-agent.ps1.
        return Content(cikti, "text/plain; charset=utf-8");
    }

}
