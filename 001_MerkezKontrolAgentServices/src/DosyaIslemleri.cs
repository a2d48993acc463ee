using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Operatörün verdiği "dosya" talimatlarını yerine getirir: bu cihazın sürücülerinde
/// klasör oluşturma, silme ve yeniden adlandırma. Korunan sistem konumlarına dokunmaz.
/// </summary>
internal static class DosyaIslemleri
{
    /// <summary>
    /// Every outcome is returned as a string that starts with "OK:" or "Hata:". Protection
    /// refusals, IO errors and malformed JSON are all caught here.
    /// </summary>
    public static string Calistir( string json )
    {
        try
        {
            if ( string.IsNullOrWhiteSpace( json ) )
                return "Hata: istek boş.";

            using var d = JsonDocument.Parse( json );
            // Missing or null properties become empty strings. The operation methods then reject
            // empty paths or names.
            var islem = d.RootElement.TryGetProperty( "islem", out var i ) ? i.GetString() ?? "" : "";
            var yol = d.RootElement.TryGetProperty( "yol", out var y ) ? y.GetString() ?? "" : "";
            var yeni = d.RootElement.TryGetProperty( "ad", out var a ) ? a.GetString() ?? "" : "";

            return islem switch
            {
                "klasor" => KlasorOlustur( yol, yeni ),
                "sil" => Sil( yol ),
                "adlandir" => YenidenAdlandir( yol, yeni ),
                _ => "Hata: bilinmeyen dosya işlemi."
            };
        }
        catch ( KorumaReddi kr )
        {
            return "Hata: " + kr.Sebep;
        }
        catch ( IOException iex )
        {
            return "Hata: " + HataCevirici.Turkce( iex );
        }
        catch ( Exception ex )
        {
            return "Hata: " + HataCevirici.Turkce( ex );
        }
    }

    private static string KlasorOlustur( string ust, string ad )
    {
        // The path is validated before the name, so a bad path is reported even when the name is
        // also bad.
        var tam = MutlakYol( ust );
        var adHatasi = AdHatasi( ad );
        if ( adHatasi != null )
            return "Hata: " + adHatasi;

        if ( !Directory.Exists( tam ) )
            return "Hata: üst klasör bulunamadı.";

        var hedef = Path.Combine( tam, ad.Trim() );
        if ( Directory.Exists( hedef ) || File.Exists( hedef ) )
            return "Hata: bu adla bir klasör ya da dosya zaten var.";

        // The write rule is checked against a child path of the new folder. This appears to apply
        // the rule as if something were being written inside that folder.
        YazmaKurali( Path.Combine( hedef, "x" ) );
        Directory.CreateDirectory( hedef );
        return "OK: \"" + ad.Trim() + "\" klasörü oluşturuldu.";
    }

    private static string Sil( string yol )
    {
        var tam = MutlakYol( yol );
        // The protection check runs before the existence check, so a protected path is refused
        // even if it does not exist.
        KorunanMi( tam, "silinemez" );

        if ( File.Exists( tam ) )
        {
            var dosya = new FileInfo( tam );
            // Read-only files are made writable first, because otherwise Delete would fail on
            // them.
            if ( dosya.IsReadOnly )
                dosya.IsReadOnly = false;
            dosya.Delete();
            return "OK: \"" + dosya.Name + "\" silindi.";
        }

        if ( Directory.Exists( tam ) )
        {
            var klasor = new DirectoryInfo( tam );
            // Bağlantı noktasını (symlink/junction) OLDUĞU gibi sil — içeriğine
            // inersek hedefindeki şeyi yerine silmiş oluruz.
            if ( klasor.Attributes.HasFlag( FileAttributes.ReparsePoint ) )
                klasor.Delete( false );
            else
                KlasoruSil( klasor );
            return "OK: \"" + klasor.Name + "\" klasörü silindi.";
        }

        return "Hata: dosya ya da klasör bulunamadı.";
    }

    /// <summary>
    /// Klasörü içten dışa siler: salt-okunur dosyalar önce yazılabilir yapılır,
    /// bağlantı noktası olan alt klasörlerin içine inilmez.
    /// </summary>
    private static void KlasoruSil( DirectoryInfo kok )
    {
        foreach ( var dosya in kok.EnumerateFiles() )
        {
            if ( dosya.IsReadOnly )
                dosya.IsReadOnly = false;
            dosya.Delete();
        }

        foreach ( var alt in kok.EnumerateDirectories() )
        {
            if ( alt.Attributes.HasFlag( FileAttributes.ReparsePoint ) )
                alt.Delete( false );
            else
                KlasoruSil( alt );
        }

        // The read-only attribute is cleared on the folder itself because a read-only folder
        // cannot be deleted.
        if ( kok.Attributes.HasFlag( FileAttributes.ReadOnly ) )
            kok.Attributes &= ~FileAttributes.ReadOnly;
        kok.Delete( false );
    }

    private static string YenidenAdlandir( string yol, string yeniAd )
    {
        var tam = MutlakYol( yol );
        KorunanMi( tam, "yeniden adlandırılamaz" );
        var adHatasi = AdHatasi( yeniAd );
        if ( adHatasi != null )
            return "Hata: " + adHatasi;

        // GetDirectoryName returns null only for a root, and KorunanMi has already refused the
        // drive root.
        var ustKlasor = Path.GetDirectoryName( tam ) ?? throw new KorumaReddi( "Üst klasör yok." );
        var hedef = Path.Combine( ustKlasor, yeniAd.Trim() );
        // An exact ordinal match means the name is unchanged, so nothing happens.
        if ( string.Equals( hedef, tam, StringComparison.Ordinal ) )
            return "OK: ad değişmedi.";

        // "Rapor" -> "rapor" gibi yalnız büyük/küçük harf değişikliğinde hedef
        // aynı öğeyi gösterir; bu durumda çakışma sayılmaz.
        var yalnizHarf = string.Equals( hedef, tam, StringComparison.OrdinalIgnoreCase );
        if ( !yalnizHarf && (File.Exists( hedef ) || Directory.Exists( hedef )) )
            return "Hata: bu adla bir dosya ya da klasör zaten var.";

        if ( File.Exists( tam ) )
        {
            // For a file, the rule is checked against the target path itself.
            YazmaKurali( hedef );
            File.Move( tam, hedef );
        }
        else if ( Directory.Exists( tam ) )
        {
            YazmaKurali( Path.Combine( hedef, "x" ) );
            if ( yalnizHarf )
            {
                // NTFS büyük/küçük harfe duyarsız olduğu için Move tek adımda
                // "aynı yol" sanıp reddediyor; geçici isme alıp oraya taşı.
                var gecici = Path.Combine( ustKlasor, ".mk-ad-" + Guid.NewGuid().ToString( "N" ) );
                Directory.Move( tam, gecici );
                Directory.Move( gecici, hedef );
            }
            else
            {
                Directory.Move( tam, hedef );
            }
        }
        else
        {
            return "Hata: dosya ya da klasör bulunamadı.";
        }

        return $"OK: \"{Path.GetFileName( tam )}\" -> \"{yeniAd.Trim()}\" olarak adlandırıldı.";
    }

    /// <summary>
    /// Gelen yolu denetleyip tam yola çevirir. Yalnız bu bilgisayardaki sürücü harfiyle
    /// başlayan yollar kabul edilir; ".." içeren yollar reddedilir.
    /// </summary>
    private static string MutlakYol( string yol )
    {
        if ( string.IsNullOrWhiteSpace( yol ) )
            throw new KorumaReddi( "Yol boş." );

        // "/" da ayraç olarak kabul edilir, tek tip "\" yapılır.
        var tamam = yol.Replace( '/', '\\' );
        // Only drive-letter paths are accepted here. UNC paths and relative paths are refused,
        // unlike in the file distribution code.
        if ( tamam.Length < 3 || !char.IsLetter( tamam[ 0 ] ) || tamam[ 1 ] != ':' || tamam[ 2 ] != '\\' )
            throw new KorumaReddi( "Yalnızca bu bilgisayardaki sürücülerde işlem yapılabilir." );

        // Only a complete ".." segment is rejected. Names like "a..b" are still allowed.
        if ( tamam.Split( '\\' ).Any( p => p == ".." ) )
            throw new KorumaReddi( "Yol üst klasöre çıkamaz." );

        // Sondaki ayırıcı atılır; yalnız sürücü kökünde "C:\" biçimi korunur.
        var tam = GercekYol( Path.GetFullPath( tamam ) ).TrimEnd( '\\' );
        // Trimming "C:\\" leaves "C:", which would mean the current folder on that drive. For that
        // reason the root keeps its trailing separator.
        return tam.Length <= 2 ? Path.GetFullPath( tamam ) : tam;
    }

    [DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
    private static extern uint GetLongPathName( string kisaYol, StringBuilder uzunYol, uint boy );

    /// <summary>
    /// Var olan her parçayı uzun adına çevirir; son parça dışındaki bağlantı noktalarını
    /// hedeflerine çözer. Son parça bağlantıysa olduğu gibi bırakılır.
    /// </summary>
    internal static string GercekYol( string tam )
    {
        var yol = tam.Substring( 0, 3 );
        var parcalar = tam.Substring( 3 ).Split( '\\', StringSplitOptions.RemoveEmptyEntries );
        for ( var n = 0; n < parcalar.Length; n++ )
        {
            var sonraki = Path.Combine( yol, parcalar[ n ] );
            if ( !File.Exists( sonraki ) && !Directory.Exists( sonraki ) )
                return Path.Combine( yol, string.Join( '\\', parcalar.Skip( n ) ) );
            var uzun = new StringBuilder( 1024 );
            var boy = GetLongPathName( sonraki, uzun, (uint)uzun.Capacity );
            if ( boy > 0 && boy < uzun.Capacity )
                sonraki = uzun.ToString();
#if NET
            // ResolveLinkTarget net48'de yok; Windows'a dağıtılan ajan net10.0-windows'tur.
            if ( n < parcalar.Length - 1 && Directory.Exists( sonraki ) )
            {
                var hedef = new DirectoryInfo( sonraki ).ResolveLinkTarget( true );
                if ( hedef != null )
                    sonraki = hedef.FullName.TrimEnd( '\\' );
            }
#endif
            yol = sonraki;
        }
        return yol;
    }

    /// <summary>
    /// Yazma kuralı Dosya Yöneticisi ile ortaktır; engel varsa işlem reddedilir.
    /// </summary>
    private static void YazmaKurali( string yol )
    {
        var engel = FileManagerService.YazmaEngeli( yol );
        if ( engel != null )
            throw new KorumaReddi( engel );
    }

    /// <summary>
    /// Silme ve yeniden adlandırma öncesi korunan konumları denetler: sürücü kökünün
    /// kendisi, kökteki sistem klasörleri, sistem sürücüsünün kökündeki sistem dosyaları,
    /// korunan ağaçların içi ve kendisi korunan klasörler reddedilir.
    /// </summary>
    internal static void KorunanMi( string tam, string fiil )
    {
        // For a path from MutlakYol, the root has the form "X:\\". Trimming both sides makes "C:"
        // and "C:\\" compare as equal.
        var kok = Path.GetPathRoot( tam ) ?? "";

        // Sürücünün kendisi her zaman yasak.
        if ( string.Equals( tam.TrimEnd( '\\' ), kok.TrimEnd( '\\' ), StringComparison.OrdinalIgnoreCase ) )
            throw new KorumaReddi( "Sürücünün kendisi " + fiil + "." );

        var ad = Path.GetFileName( tam );

        // Sürücü kökündeki sistem klasörleri.
        var sistemKokunda = string.Equals( Path.GetDirectoryName( tam )?.TrimEnd( '\\' ), kok.TrimEnd( '\\' ), StringComparison.OrdinalIgnoreCase );
        if ( sistemKokunda && ad != null && SistemKokAdlari.Contains( ad ) )
            throw new KorumaReddi( $"\"{ad}\" sistem klasörüdür, {fiil}." );

        // Sistem sürücüsünün kökündeki sayfa dosyası, uyku görüntüsü ve önyükleme dosyaları.
        var sistemSurucusu = Path.GetPathRoot( Environment.GetFolderPath( Environment.SpecialFolder.Windows ) ) ?? @"C:\";
        // The root-level system files are protected only on the Windows drive, and only when the
        // item is a file.
        if ( sistemKokunda && File.Exists( tam ) && string.Equals( kok, sistemSurucusu, StringComparison.OrdinalIgnoreCase ) )
        {
            if ( SistemKokDosyalari.Contains( ad ?? "" ) )
                throw new KorumaReddi( $"\"{ad}\" sistem dosyasıdır, {fiil}." );
        }

        // Korunan ağaçların kendisi ve içindekiler.
        foreach ( var dal in KorunanAgaclar() )
            if ( AltindaMi( tam, dal ) )
                throw new KorumaReddi( $"Bu konum korumalıdır ({dal}), içindekiler {fiil}." );

        foreach ( var kok2 in KendisiKorunanlar() )
            if ( string.Equals( tam.TrimEnd( '\\' ), kok2.TrimEnd( '\\' ), StringComparison.OrdinalIgnoreCase ) )
                throw new KorumaReddi( $"\"{Path.GetFileName( kok2 )}\" klasörünün kendisi {fiil}." );
    }

    /// <summary>Kendisi ve içindekiler korunan ağaçlar: Windows, Program Files, ilgili ProgramData klasörleri ve ajanın klasörü.</summary>
    private static IEnumerable<string> KorunanAgaclar()
    {
        var adaylar = new[]
        {
            Environment.GetFolderPath( Environment.SpecialFolder.Windows ),
            Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ),
            Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ),
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "Microsoft" ),
            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "MerkezKontrol" ),
            Path.GetDirectoryName( Environment.ProcessPath ) ?? ""
        };
        // Special folders that do not exist on this machine resolve to empty strings. They are
        // filtered out so they do not match every path.
        return adaylar.Where( a => !string.IsNullOrEmpty( a ) );
    }

    /// <summary>
    /// Yalnız kendisi korunan klasörler: ProgramData, Users ve Users altındaki
    /// her profil klasörü. İçlerine inmek serbesttir.
    /// </summary>
    private static IEnumerable<string> KendisiKorunanlar()
    {
        var adaylar = new List<string>
        {
            Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData )
        };

        // Users klasörü ortak belgeler klasörünün iki üstünden bulunur; bulunamazsa
        // Windows sürücüsündeki Users kullanılır.
        var users = Path.GetDirectoryName( Environment.GetFolderPath( Environment.SpecialFolder.CommonDocuments ) ?? "" );
        // Two levels up is used because the common documents folder is normally Public\\Documents
        // under the Users folder.
        users = users is { Length: > 0 } ? Path.GetDirectoryName( users ) : null;
        users ??= Path.Combine( Path.GetPathRoot( Environment.GetFolderPath( Environment.SpecialFolder.Windows ) ) ?? @"C:\", "Users" );
        adaylar.Add( users );

        try
        {
            // Every existing profile folder is protected as itself. An unreadable Users folder
            // silently leaves out only the profile entries.
            adaylar.AddRange( Directory.GetDirectories( users ) );
        }
        catch { }
        return adaylar.Where( a => !string.IsNullOrEmpty( a ) );
    }

    private static bool AltindaMi( string tam, string kok )
    {
        // The check matches either the root itself or a path below it. Adding the separator
        // prevents C:\\Windows from also matching C:\\WindowsOld.
        var kokTam = Path.GetFullPath( kok ).TrimEnd( '\\' );
        return string.Equals( tam.TrimEnd( '\\' ), kokTam, StringComparison.OrdinalIgnoreCase ) ||
               tam.StartsWith( kokTam + "\\", StringComparison.OrdinalIgnoreCase );
    }

    private static string? AdHatasi( string? ad )
    {
        var temiz = (ad ?? "").Trim();
        if ( temiz.Length == 0 )
            return "ad boş olamaz.";
        if ( temiz.Length > 200 )
            return "ad çok uzun.";
        if ( temiz == "." || temiz == ".." )
            return "geçersiz ad.";
        var gecersiz = Path.GetInvalidFileNameChars();
        if ( temiz.IndexOfAny( gecersiz ) >= 0 )
            return "adda geçersiz karakter var (\\ / : * ? \" < > |).";
        // Trimming the name earlier means trailing spaces never reach this check.
        if ( temiz.EndsWith( '.' ) )
            return "ad nokta ile bitemez."; // Windows sondaki noktayı sessizce atar; açık reddet.

        // Windows ayrılmış aygıt adları: CON, NUL, COM1 ... — uzantılı hâlleri de yasak.
        var kok = Path.GetFileNameWithoutExtension( temiz ).ToUpperInvariant();
        if ( kok is "CON" or "PRN" or "AUX" or "NUL" ||
             System.Text.RegularExpressions.Regex.IsMatch( kok, @"^(COM|LPT)[1-9]$" ) )
            return "bu ad Windows'ta ayrılmış.";

        return null;
    }

    /// <summary>
    /// Sürücü kökünde silinmemesi ya da yeniden adlandırılmaması gereken sistem klasörleri.
    /// </summary>
    private static readonly HashSet<string> SistemKokAdlari = new( StringComparer.OrdinalIgnoreCase )
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users",
        "System Volume Information", "$Recycle.Bin", "Recovery", "Boot", "EFI",
        "Documents and Settings", "$WinREAgent", "$Windows.~BT", "$Windows.~WS"
    };

    /// <summary>Sistem sürücüsünün kökünde Windows&apos;un kullandığı dosyalar.</summary>
    private static readonly HashSet<string> SistemKokDosyalari = new( StringComparer.OrdinalIgnoreCase )
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "BOOTNXT", "bootTel.dat", "DumpStack.log.tmp"
    };

    internal sealed class KorumaReddi : Exception
    {
        public KorumaReddi( string sebep ) : base( sebep ) { Sebep = sebep; }
        public string Sebep { get; }
    }
}
