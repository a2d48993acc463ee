/*
 * Runs the Windows Defender command-line tool to update signatures, run a quick scan or run a full
 * scan, and reports the result as a success flag and a one-line message. CalistirAsync finds the
 * tool with AracBul, maps the action to arguments and a timeout, and takes a static semaphore
 * without waiting. Then it starts the process, reads both output streams while waiting for it to
 * exit, and shortens the combined text with Kisalt before logging and returning it. The semaphore
 * is static, so all instances share it, and only one run can be active at a time.
 */
using System.Diagnostics;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Yerleşik Microsoft Defender Antivirus (MpCmdRun.exe) ile imza güncelleme ve tarama.
/// Ek bir ürün gerektirmez; Windows&apos;un kendi aracıdır.
/// </summary>
public sealed class DefenderService
{
    /// <summary>Aynı makinede iki tarama aynı anda başlatmayalım.</summary>
    private static readonly SemaphoreSlim _kilit = new(1, 1);

    private readonly ILogger<DefenderService> _logger;

    public DefenderService( ILogger<DefenderService> logger )
    {
        _logger = logger;
    }

    /// <summary>
    /// eylem must be "imza", "hizli" or "tam". Expected failures come back as (false, message)
    /// instead of being thrown.
    /// </summary>
    public async Task<(bool Basarili, string Mesaj)> CalistirAsync( string eylem, CancellationToken ct = default )
    {
        var arac = AracBul();
        if ( arac is null )
            return ( false, "MpCmdRun.exe bulunamadı: Microsoft Defender bu makinede devre dışı ya da başka bir antivirüs tarafından kapatılmış olabilir." );

        // The timeouts are 20 minutes, 2 hours and 6 hours. Any other action maps to empty
        // arguments, which the next check reports as unknown.
        var (argumanlar, zamanAsimi, aciklama) = eylem switch
        {
            "imza" => ( "-SignatureUpdate", TimeSpan.FromMinutes( 20 ), "İmza güncelleme" ),
            "hizli" => ( "-Scan -ScanType 1", TimeSpan.FromHours( 2 ), "Hızlı tarama" ),
            "tam" => ( "-Scan -ScanType 2", TimeSpan.FromHours( 6 ), "Tam tarama" ),
            _ => ( "", TimeSpan.Zero, "" )
        };
        if ( argumanlar.Length == 0 )
            return ( false, "Bilinmeyen Defender eylemi: " + eylem );

        // A zero timeout makes WaitAsync return false at once while another run holds the
        // semaphore. This call sits outside the try, so the finally block releases the semaphore
        // only after it was actually acquired.
        var alindi = await _kilit.WaitAsync( TimeSpan.Zero, ct );
        if ( !alindi )
            return ( false, "Defender işlemi şu an zaten çalışıyor." );

        try
        {
            _logger.LogInformation( "[DEFENDER] {Aciklama} başlatıldı", aciklama );
            var psi = new ProcessStartInfo( arac, argumanlar )
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start( psi ) ?? throw new InvalidOperationException( "MpCmdRun.exe başlatılamadı." );
            // Both streams are read before waiting for exit, so the process cannot stall on a full
            // output pipe.
            var ciktiGorev = p.StandardOutput.ReadToEndAsync( ct );
            var hataGorev = p.StandardError.ReadToEndAsync( ct );

            using var zamanlayici = new CancellationTokenSource( zamanAsimi );
            // The linked token fires when either the caller cancels or the action's timeout
            // elapses. Either case kills the whole process tree.
            using var birlesik = CancellationTokenSource.CreateLinkedTokenSource( ct, zamanlayici.Token );
            try
            {
                await p.WaitForExitAsync( birlesik.Token );
            }
            catch ( OperationCanceledException )
            {
                try { if ( !p.HasExited ) p.Kill( entireProcessTree: true ); } catch { /* best-effort */ }
                // TotalMinutes is printed without decimals, so a 2-hour quick scan reports "120
                // dk".
                return ( false, $"{aciklama} zaman aşımına uğradı ({zamanAsimi.TotalMinutes:0} dk)." );
            }

            // If stdout and stderr are both empty, ozet ends up empty and the message falls back
            // to the exit code.
            var cikti = (await ciktiGorev + " " + await hataGorev).Trim();
            var ozet = Kisalt( cikti );
            // 0 ve 2 çıkış kodları başarılı sayılır.
            var tamam = p.ExitCode == 0 || p.ExitCode == 2;

            _logger.LogInformation( "[DEFENDER] {Aciklama} bitti. Kod={Kod} Cikti={Cikti}", aciklama, p.ExitCode, ozet );
            return ( tamam, string.IsNullOrWhiteSpace( ozet ) ? $"{aciklama} tamamlandı (kod {p.ExitCode})." : $"{aciklama}: {ozet}" );
        }
        catch ( Exception ex )
        {
            _logger.LogError( ex, "[DEFENDER] {Eylem} başarısız", eylem );
            return ( false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce( ex ) );
        }
        finally
        {
            _kilit.Release();
        }
    }

    /// <summary>
    /// MpCmdRun.exe&apos;yi Defender&apos;ın Platform altındaki sürüm klasörlerinde, adları tersten
    /// sıralanmış olarak arar; bulamazsa Program Files altındaki kopyaya bakar.
    /// </summary>
    private static string? AracBul()
    {
        // The version folders are tried in descending name order, and the first one that actually
        // contains MpCmdRun.exe wins. Folders without it are skipped.
        try
        {
            var platform = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "Microsoft", "Windows Defender", "Platform" );
            if ( Directory.Exists( platform ) )
            {
                var bulunan = Directory.GetDirectories( platform )
                    .OrderByDescending( d => d )
                    .Select( d => Path.Combine( d, "MpCmdRun.exe" ) )
                    .FirstOrDefault( File.Exists );
                if ( bulunan is not null )
                    return bulunan;
            }
        }
        catch { /* yoksa alttaki yedeğe düşer */ }

        // This is the fallback: the Program Files special folder first, then a fixed path. If
        // neither exists, null is returned and CalistirAsync reports that the tool was not found.
        foreach ( var aday in new[]
        {
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), "Windows Defender", "MpCmdRun.exe" ),
            @"C:\Program Files\Windows Defender\MpCmdRun.exe"
        } )
        {
            try { if ( File.Exists( aday ) ) return aday; } catch { /* yolu geçersiz olabilir */ }
        }

        return null;
    }

    /// <summary>Defender çıktısı çok satırlı ve bazen uzun; panelde tek satır olarak gösterilir.</summary>
    private static string Kisalt( string metin )
    {
        // For example, "a\r\n\r\nb" becomes "a    b" here and "a b" after the loop. The result is
        // then cut to at most 400 characters.
        var tek = metin.Replace( "\r", " " ).Replace( "\n", " " ).Trim();
        while ( tek.Contains( "  " ) )
            tek = tek.Replace( "  ", " " );
        return tek.Length <= 400 ? tek : tek[..400];
    }
}
