/*
 * Builds a downloadable zip that installs the agent as a Windows service. The action first
 * resolves and validates the server address. It then picks the secret to embed through
 * KurulumAnahtariAsync, which cleans the facility code with TesisKoduTemizle and applies the
 * caller's facility scope. Finally it renders appsettings.json and two batch scripts in memory and
 * returns them in one archive, together with the agent executables and an optional root
 * certificate. The zip is built in a MemoryStream, and nothing is written to the server's disk.
 */
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    /// <summary>
    /// Requires the deploy.manual permission. Returns 404 when the main executable is missing and
    /// 400 when SunucuAdresiGecerliMi rejects the address. Returns 500 when no shared agent secret
    /// is available and 403 when the facility key rules refuse the caller. Otherwise it returns the
    /// zip.
    /// </summary>
    [RequirePermission("deploy.manual")]
    [HttpGet("install-package")]
    public async Task<IActionResult> DownloadInstallPackage(
        [FromQuery] string? serverUrl,
        [FromQuery] string? tesis = null,
        [FromServices] KapsamServisi? kapsam = null,
        [FromServices] ServerCertificateResolver? sertifikaCozucu = null)
    {
        // Executables are read from an AgentInstaller folder beside the server's own binaries.
        // Only the main build is required; the x86 build is added only when present.
        var installerDir = Path.Combine(AppContext.BaseDirectory, "AgentInstaller");
        var exePath = Path.Combine(installerDir, "MerkezKontrol.Agent.exe");
        var exeX86Path = Path.Combine(installerDir, "MerkezKontrol.Agent.x86.exe");

        if (!System.IO.File.Exists(exePath))
        {
            return NotFound("Agent EXE bulunamadı");
        }

        // A missing or empty query value falls back to GetServerUrl. The result is validated
        // either way, so a supplied URL gets the same check as the stored one.
        var effectiveUrl = serverUrl;
        if (string.IsNullOrEmpty(effectiveUrl))
        {
            effectiveUrl = await GetServerUrl();
        }

        if (!SunucuAdresiGecerliMi(effectiveUrl))
        {
            return BadRequest(new ApiResponse<string>("Gecersiz sunucu adresi."));
        }

        // The shared secret is fetched even when a facility key will replace it, because
        // KurulumAnahtariAsync returns it as the fallback. A blank value stops the download here,
        // before any scope check runs.
        var ortakAnahtar = await AuthSeedService.GetAgentSecretAsync(_db);
        if (string.IsNullOrWhiteSpace(ortakAnahtar))
        {
            return StatusCode(500, new ApiResponse<string>("Ajan anahtari olusturulamadi. Sunucu logunu kontrol edin."));
        }

        // Pakete gömülecek anahtar: tesisin kendi kayıt anahtarı, yoksa ortak ajan anahtarı
        var (tasinanAnahtar, izinHatasi) = await KurulumAnahtariAsync(ortakAnahtar, tesis, kapsam);
        if (izinHatasi is not null)
        {
            return StatusCode(403, new ApiResponse<string>(izinHatasi));
        }
        // From here ortakAnahtar holds whichever key was chosen, so appsettings.json embeds the
        // facility key whenever one was resolved.
        ortakAnahtar = tasinanAnahtar;

        // The config is assembled as text. TesisJson and ParmakIziJson append optional properties
        // directly after Secret, so each must supply its own leading comma or return an empty
        // string. Doubled braces in this interpolated verbatim string become literal JSON braces.
        var appsettingsJson = $@"{{
  ""Logging"": {{
    ""LogLevel"": {{
      ""Default"": ""Information"",
      ""Microsoft.Hosting.Lifetime"": ""Information""
    }}
  }},
  ""Agent"": {{
    ""ServerUrl"": ""{effectiveUrl}"",
    ""Secret"": ""{ortakAnahtar}""{TesisJson(tesis)}{ParmakIziJson(OtomatikParmakIzi(sertifikaCozucu, _config))}
  }}
}}";

        // The script restricts the target folder's ACL before copying anything into it. It picks
        // the x86 build only on a truly 32-bit OS, since PROCESSOR_ARCHITEW6432 is set when a
        // 32-bit prompt runs on 64-bit Windows. It imports kok-sertifika.cer into the Root store
        // only if the zip contains it. It removes any service of the same name before creating an
        // auto-start one with restart actions. effectiveUrl is the only value spliced in, for the
        // closing echo.
        var installBat = @"@echo off
echo ============================================
echo   MerkezKontrol Agent Kurulum
echo ============================================
echo.

set INSTALL_DIR=C:\MerkezKontrol

echo [1/4] Kurulum klasoru olusturuluyor...
if not exist ""%INSTALL_DIR%"" mkdir ""%INSTALL_DIR%""
rem Izinleri daralt: siradan kullanici servis exe'sinin ustune yazamasin (yetki yukseltme)
rem SID kullanilir, Turkce Windows'ta grup adlari farkli.
icacls ""%INSTALL_DIR%"" /inheritance:r /grant ""*S-1-5-18:(OI)(CI)F"" ""*S-1-5-32-544:(OI)(CI)F"" ""*S-1-5-32-545:(OI)(CI)RX"" >nul

echo [2/4] Dosyalar kopyalaniyor...
if ""%PROCESSOR_ARCHITECTURE%""==""x86"" (
    if not ""%PROCESSOR_ARCHITEW6432%""=="""" (
        echo     64-bit isletim sistemi tespit edildi
        copy /Y ""%~dp0MerkezKontrol.Agent.exe"" ""%INSTALL_DIR%\"" >nul
    ) else (
        echo     32-bit isletim sistemi tespit edildi
        if exist ""%~dp0MerkezKontrol.Agent.x86.exe"" (
            copy /Y ""%~dp0MerkezKontrol.Agent.x86.exe"" ""%INSTALL_DIR%\MerkezKontrol.Agent.exe"" >nul
        ) else (
            copy /Y ""%~dp0MerkezKontrol.Agent.exe"" ""%INSTALL_DIR%\"" >nul
        )
    )
) else (
    echo     64-bit isletim sistemi tespit edildi
    copy /Y ""%~dp0MerkezKontrol.Agent.exe"" ""%INSTALL_DIR%\"" >nul
)
copy /Y ""%~dp0appsettings.json"" ""%INSTALL_DIR%\"" >nul
rem Kok sertifika yalnizca paket ""kok sertifikayi da kur"" ile indirildiyse pakettedir
if exist ""%~dp0kok-sertifika.cer"" (
    echo     Kok sertifika guvenilen depoya ekleniyor...
    certutil -addstore -f Root ""%~dp0kok-sertifika.cer"" >nul
)

echo [3/4] Mevcut servis kontrol ediliyor...
sc query ""MerkezKontrol Agent"" >nul 2>&1
if %errorlevel%==0 (
    echo     Mevcut servis durduruluyor...
    net stop ""MerkezKontrol Agent"" >nul 2>&1
    timeout /t 2 /nobreak >nul
    sc delete ""MerkezKontrol Agent"" >nul 2>&1
    timeout /t 2 /nobreak >nul
)

echo [4/4] Windows servisi olusturuluyor ve baslatiliyor...
sc create ""MerkezKontrol Agent"" binPath= ""%INSTALL_DIR%\MerkezKontrol.Agent.exe"" start= auto DisplayName= ""Hilamma Ajan""
sc description ""MerkezKontrol Agent"" ""Hilamma - kurumsal merkezi kontrol sistemi ajani (Elbedor Danismanlik ve Yazilim)""
sc failure ""MerkezKontrol Agent"" reset= 86400 actions= restart/10000/restart/10000/restart/30000
net start ""MerkezKontrol Agent""

echo.
echo ============================================
echo   Kurulum tamamlandi!
echo   Sunucu: " + effectiveUrl + @"
echo   Kurulum yolu: %INSTALL_DIR%
echo ============================================
pause";

        var uninstallBat = @"@echo off
echo ============================================
echo   MerkezKontrol Agent Kaldirma
echo ============================================
echo.

echo [1/3] Servis durduruluyor...
net stop ""MerkezKontrol Agent"" >nul 2>&1
timeout /t 2 /nobreak >nul

echo [2/3] Servis siliniyor...
sc delete ""MerkezKontrol Agent"" >nul 2>&1

echo [3/3] Dosyalar siliniyor...
rmdir /s /q ""C:\MerkezKontrol"" >nul 2>&1

echo.
echo Kaldirma tamamlandi.
pause";

        // The stream is left undisposed here on purpose. leaveOpen true keeps it usable after the
        // archive's using block writes the zip directory, and File() takes it over for the
        // response.
        var ms = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            // Executables are stored uncompressed, while the text entries use the default
            // compression level.
            var exeEntry = archive.CreateEntry("MerkezKontrol.Agent.exe", System.IO.Compression.CompressionLevel.NoCompression);
            using (var entryStream = exeEntry.Open())
            using (var fileStream = System.IO.File.OpenRead(exePath))
            {
                await fileStream.CopyToAsync(entryStream);
            }

            if (System.IO.File.Exists(exeX86Path))
            {
                var exeX86Entry = archive.CreateEntry("MerkezKontrol.Agent.x86.exe", System.IO.Compression.CompressionLevel.NoCompression);
                using (var entryStream = exeX86Entry.Open())
                using (var fileStream = System.IO.File.OpenRead(exeX86Path))
                {
                    await fileStream.CopyToAsync(entryStream);
                }
            }

            var appsettingsEntry = archive.CreateEntry("appsettings.json");
            using (var entryStream = appsettingsEntry.Open())
            using (var writer = new StreamWriter(entryStream, new System.Text.UTF8Encoding(false)))
            {
                await writer.WriteAsync(appsettingsJson);
            }

            // UTF8Encoding(false) writes no byte-order mark, so the batch file begins directly
            // with @echo off instead of BOM bytes that cmd would try to run as part of the first
            // command.
            var installEntry = archive.CreateEntry("kur.bat");
            using (var entryStream = installEntry.Open())
            using (var writer = new StreamWriter(entryStream, new System.Text.UTF8Encoding(false)))
            {
                await writer.WriteAsync(installBat);
            }

            // An empty result means no certificate is bundled. Otherwise the Base64 text is
            // decoded and written as raw bytes. Because kur.bat checks for this entry, its
            // presence alone triggers the Root store import.
            var kokCerBase64 = KokSertifikaBase64(sertifikaCozucu, _config);
            if (kokCerBase64.Length > 0)
            {
                var cerEntry = archive.CreateEntry("kok-sertifika.cer");
                using (var entryStream = cerEntry.Open())
                {
                    var derKorumasiz = Convert.FromBase64String(kokCerBase64);
                    await entryStream.WriteAsync(derKorumasiz);
                }
            }

            var uninstallEntry = archive.CreateEntry("kaldir.bat");
            using (var entryStream = uninstallEntry.Open())
            using (var writer = new StreamWriter(entryStream, new System.Text.UTF8Encoding(false)))
            {
                await writer.WriteAsync(uninstallBat);
            }
        }

        // The stream must be rewound after writing, or the response would start at its end and
        // send an empty body.
        ms.Position = 0;
        return File(ms, "application/zip", "MerkezKontrol-Agent-Kurulum.zip");
    }

    /// <summary>
    /// Pakete gömülecek anahtarı belirler. Tesis kodu verilmezse ortak anahtar.
    /// Verilirse o tesisin kendi kayıt anahtarı gömülür; anahtarı olmayan tesiste
    /// ortak anahtara düşülür. Kapsamı sınırlı kullanıcı yalnızca izinli tesisini
    /// seçebilir ve o tesisin kayıt anahtarı olmalıdır.
    /// </summary>
    private async Task<(string, string?)> KurulumAnahtariAsync(
        string ortakAnahtar, string? tesisKodu, KapsamServisi? kapsam)
    {
        // A code that fails cleaning becomes "", which counts as no facility chosen and skips the
        // query. A valid code that matches no row also leaves secilen null.
        var kod = TesisKoduTemizle(tesisKodu);
        var secilen = string.IsNullOrWhiteSpace(kod)
            ? null
            : await _db.Facilities.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Code == kod, HttpContext.RequestAborted);

        // Kapsamı sınırlı kullanıcı: izinli tesislerinden biri seçilmeli ve
        // o tesisin kayıt anahtarı bulunmalı; ortak anahtar verilmez.
        var kapsamli = false;
        // kapsam is injected optionally. If the service is absent, or IzinliTesislerAsync returns
        // null for this user, the caller is treated as unscoped and may receive the shared key.
        if (kapsam is not null)
        {
            var izinliTesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
            if (izinliTesisler is not null)
            {
                kapsamli = true;
                // For example, take a scoped user allowed facilities {3, 7}. Requesting facility
                // 5, or giving no code, returns the first 403 message. Requesting facility 7 while
                // it has no enrollment key returns the second one.
                if (secilen is null || !izinliTesisler.Contains(secilen.Id))
                {
                    return ("", "Kendi tesisinizi seçerek indirmelisiniz.");
                }
                if (string.IsNullOrWhiteSpace(secilen.EnrollmentKey))
                {
                    return ("", $"'{secilen.Name}' için kayıt anahtarı üretilmemiş. Tesis Tanımları ekranından Anahtar üret deyin ya da merkeze başvurun; ortak ajan anahtarı tesis yetkililerine verilmez.");
                }
            }
        }
        if (secilen is not null && !string.IsNullOrWhiteSpace(secilen.EnrollmentKey))
        {
            // The key is stored in protected form. When SecretProtector.Current is null, or
            // Unprotect returns null, the stored text is used unchanged.
            var acik = SecretProtector.Current?.Unprotect(secilen.EnrollmentKey) ?? secilen.EnrollmentKey;
            // If decryption yields a blank key, a scoped user is refused; anyone else falls
            // through to the shared key.
            if (!string.IsNullOrWhiteSpace(acik))
            {
                return (acik, null);
            }
            if (kapsamli)
            {
                return ("", $"'{secilen.Name}' için kayıt anahtarı çözülemedi. Merkeze başvurun; ortak ajan anahtarı tesis yetkililerine verilmez.");
            }
        }
        // Reached by unscoped callers with no facility, an unknown facility, a facility without a
        // key, or a key that decrypts to blank text.
        return (ortakAnahtar, null);
    }

    // Tesis kodu yalnızca azami 32 karakter, harf, rakam, '-' ve '_' içerebilir; aksi halde boş döner.
    private static string TesisKoduTemizle(string? kod)
    {
        // For example, " IST-01 " is trimmed to "IST-01" and passes. "a b" fails on the space, and
        // any 33-character code returns "". char.IsLetterOrDigit accepts Unicode letters, so codes
        // containing letters such as "ş" are kept.
        if (string.IsNullOrWhiteSpace(kod))
        {
            return "";
        }
        kod = kod.Trim();
        if (kod.Length > 32)
        {
            return "";
        }
        return kod.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') ? kod : "";
    }
}
