/*
 * Downloads a file from a given address into a folder on this device and returns (success,
 * message) instead of throwing. UygulaAsync reduces the name to its last part and expands
 * environment variables in the folder. YolGecerliMi then vets the folder, and the code checks that
 * the resolved file path stays inside that folder. The download goes to a ".mkpart" file, which
 * replaces the target only if it is not empty.
 */
using System.IO;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Operatörün paylaştığı dosyayı bu cihaza indirir ve belirtilen klasöre yazar.
/// </summary>
public sealed class DosyaDagitimAlici
{
    private readonly ILogger<DosyaDagitimAlici> _logger;

    public DosyaDagitimAlici( ILogger<DosyaDagitimAlici> logger )
    {
        _logger = logger;
    }

    /// <summary>
    /// İndirip yazar. Dönüş: (başarılı, kullanıcıya gösterilecek mesaj).
    /// </summary>
    public async Task<(bool Basarili, string Mesaj)> UygulaAsync( string indirmeAdresi, string dosyaAdi, string hedefKlasor, bool uzerineYaz, CancellationToken ct = default )
    {
        try
        {
            // Any directory part is dropped, so "..\\a\\rapor.pdf" becomes "rapor.pdf". A name
            // that ends in a separator yields an empty string and is refused.
            var ad = Path.GetFileName( dosyaAdi );
            if ( string.IsNullOrWhiteSpace( ad ) )
                return ( false, "Dosya adı geçersiz." );

            // Variables such as %TEMP% are expanded first, so every check below sees the expanded
            // text.
            var klasor = Environment.ExpandEnvironmentVariables( hedefKlasor ).Trim();
            var yolSorunu = YolGecerliMi( klasor );
            if ( yolSorunu is not null )
                return ( false, yolSorunu );

            var hedefYol = Path.Combine( klasor, ad );

            // Tam yola çevrilen dosya, hedef klasörün içinde kalmalı.
            var tamKlasor = Path.GetFullPath( klasor );
            var tamDosya = Path.GetFullPath( hedefYol );
            // Appending the separator stops "C:\\Data" from accepting "C:\\Data2\\f". The
            // comparison ignores case.
            if ( !tamDosya.StartsWith( tamKlasor.TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
                return ( false, "Hedef dosya belirtilen klasörün dışına çıkıyor." );

            // An existing file is refused before any download when overwriting is off.
            if ( File.Exists( tamDosya ) && !uzerineYaz )
                return ( false, "Dosya zaten var ve üzerine yazma kapalı: " + tamDosya );

            Directory.CreateDirectory( tamKlasor );

            // Önce geçici ada indir; yarım kalan bir dosya hedefteki orijinalin üzerine binmesin.
            var gecici = tamDosya + ".mkpart";
            // The client is created with a ten-minute span. The using block closes the file before
            // its size is read and the file is moved.
            using ( var http = AgentTlsPolicy.CreateClient( TimeSpan.FromMinutes( 10 ) ) )
            using ( var akis = await http.GetStreamAsync( indirmeAdresi, ct ) )
            using ( var cikis = new FileStream( gecici, FileMode.Create, FileAccess.Write, FileShare.None ) )
            {
                await akis.CopyToAsync( cikis, ct );
            }

            var boyut = new FileInfo( gecici ).Length;
            // An empty download is removed as best effort. Any existing target is left untouched.
            if ( boyut == 0 )
            {
                try
                {
                    File.Delete( gecici );
                }
                catch { }
                return ( false, "İndirilen dosya boş geldi." );
            }

            // The old target is deleted only after a non-empty download has arrived.
            if ( File.Exists( tamDosya ) )
                File.Delete( tamDosya );
            File.Move( gecici, tamDosya );

            _logger.LogInformation( "[DOSYADAGITIM] Yazıldı: {Yol} ({Boyut} bayt)", tamDosya, boyut );
            return ( true, tamDosya + " (" + Boyut( boyut ) + ")" );
        }
        catch ( HttpRequestException hex )
        {
            _logger.LogWarning( hex, "[DOSYADAGITIM] İndirilemedi: {Adres}", indirmeAdresi );
            return ( false, "Dosya sunucudan indirilemedi: " + MerkezKontrol.Shared.HataCevirici.Turkce( hex ) );
        }
        catch ( UnauthorizedAccessException uex )
        {
            // Access-denied errors are returned without being logged. The other two failure kinds
            // are logged.
            return ( false, "Hedef klasöre yazma izni yok: " + MerkezKontrol.Shared.HataCevirici.Turkce( uex ) );
        }
        catch ( Exception ex )
        {
            _logger.LogError( ex, "[DOSYADAGITIM] Başarısız" );
            return ( false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce( ex ) );
        }
    }

    /// <summary>
    /// These are substring matches, so ".." is refused even inside a name like "a..b".
    /// </summary>
    private static readonly string[] YasakliParcalar =
    {
        "..", @"\windows\system32", @"\windows\syswow64", @"\windows\winsxs", @"\config\systemprofile"
    };

    /// <summary>
    /// Hedef klasörün kabul edilebilir olduğuna baktığımız tek yer. Dosya ADI için
    /// sorun yok (Path.GetFileName ayraçları zaten ayıklıyor); asıl risk hedef
    /// KLASÖRDE. Hedef operatörün panelden yazdığı bir yol.
    /// </summary>
    private static string? YolGecerliMi( string klasor )
    {
        if ( string.IsNullOrWhiteSpace( klasor ) )
            return "Hedef klasör boş.";

        // For example, "D:/Paylar/Windows/System32" becomes "d:\\paylar\\windows\\system32", which
        // contains a forbidden part and is refused.
        var buyuk = klasor.Replace( '/', '\\' ).ToLowerInvariant();
        foreach ( var parca in YasakliParcalar )
            if ( buyuk.Contains( parca ) )
                return "Hedef yol izin verilmeyen bir bölüm içeriyor: " + parca;

        // Yalnız yerel ya da UNC yol. Göreli yoldan kaçınıyoruz — ajan bir sistem
        // servisi ve çalışma klasörü tahmin edilemiyor.
        var yerelYol = buyuk.Length >= 3 && char.IsLetter( buyuk[ 0 ] ) && buyuk[ 1 ] == ':' && buyuk[ 2 ] == '\\';
        // The drive form above needs a letter, a colon and a backslash, so "C:x" is refused. A
        // path starting with two backslashes is accepted as UNC.
        var unc = buyuk.StartsWith( @"\\" );
        if ( !yerelYol && !unc )
            return "Hedef yol tam olmalı (C:\\Klasor ya da \\\\sunucu\\pay).";

        return null;
    }

    /// <summary>
    /// For example, 2048 gives "2 KB" and 3145728 gives "3.0 MB". The decimal mark follows the
    /// current culture, and values below 1024 are shown as raw bytes.
    /// </summary>
    private static string Boyut( long bayt ) => bayt >= 1024 * 1024
        ? $"{bayt / 1024.0 / 1024:F1} MB"
        : bayt >= 1024 ? $"{bayt / 1024.0:F0} KB" : $"{bayt} B";
}
