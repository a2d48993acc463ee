/*
 * Logging provider that appends formatted lines to a file next to the running executable. Each
 * category logger formats its entry and hands the text to the provider's Yaz. Yaz serializes all
 * writes with one lock, rotates the file once it passes 2 MB, and swallows any IO failure.
 */
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Agent.Services;

/// <summary>Günlükleri cihaz üzerinde, ajanın yanındaki bir dosyaya da yazar.</summary>
/// <remarks>
/// Dosyanın boyutu sınırlı: 2 MB&apos;ı geçince .1&apos;e kaydırılır. Yazılamayan bir anda
/// sessizce geçer — günlükleme asla uygulamayı düşürmemeli.
/// </remarks>
public sealed class DosyaGunlukcuSaglayici : ILoggerProvider
{
    private readonly string _yol;
    private readonly LogLevel _enAz;
    private readonly object _kilit = new();
    private const long EnFazlaBayt = 2 * 1024 * 1024;

    public DosyaGunlukcuSaglayici( string dosyaAdi, LogLevel enAz = LogLevel.Information )
    {
        // The executable's folder is used, or the app base directory when ProcessPath is null.
        var klasor = Path.GetDirectoryName( Environment.ProcessPath ) ?? AppContext.BaseDirectory;
        _yol = Path.Combine( klasor, dosyaAdi );
        _enAz = enAz;
    }

    public ILogger CreateLogger( string kategori ) => new DosyaGunlukcu( this, kategori );
    public void Dispose() { }

    /// <summary>
    /// None is never written. If _enAz is None, nothing at all passes this check.
    /// </summary>
    internal bool Yazilir( LogLevel seviye ) => seviye >= _enAz && seviye != LogLevel.None;

    internal void Yaz( string satir )
    {
        lock ( _kilit )
        {
            try
            {
                // Size is checked before each write. Above 2 MB the old ".1" file is deleted and
                // the current file is renamed to it, so only one backup exists. If the rename
                // fails, appending continues on the same file.
                if ( File.Exists( _yol ) && new FileInfo( _yol ).Length > EnFazlaBayt )
                {
                    var yedek = _yol + ".1";
                    try { if ( File.Exists( yedek ) ) File.Delete( yedek ); } catch { }
                    try { File.Move( _yol, yedek ); } catch { }
                }
                File.AppendAllText( _yol, satir + Environment.NewLine );
            }
            catch
            {
                // Disk dolu ya da dosya yazılamıyorsa geçilir.
            }
        }
    }

    private sealed class DosyaGunlukcu : ILogger
    {
        private readonly DosyaGunlukcuSaglayici _saglayici;
        private readonly string _kategori;

        public DosyaGunlukcu( DosyaGunlukcuSaglayici saglayici, string kategori )
        {
            _saglayici = saglayici;
            _kategori = kategori;
        }

        /// <summary>
        /// Scopes are not supported, so null is returned and no scope data appears in the file.
        /// </summary>
        public IDisposable? BeginScope<TState>( TState state ) where TState : notnull => null;
        public bool IsEnabled( LogLevel seviye ) => _saglayici.Yazilir( seviye );

        public void Log<TState>( LogLevel seviye, EventId olay, TState durum, Exception? hata, Func<TState, Exception?, string> bicimle )
        {
            if ( !IsEnabled( seviye ) )
                return;

            // Kategori olarak yalnız sınıf adı yazılır; ad alanı dosyada tekrarlanmaz.
            var kisa = _kategori[ ( _kategori.LastIndexOf( '.' ) + 1 ).. ];
            // "MerkezKontrol.Agent.Services.DefenderService" becomes "DefenderService". A category
            // without a dot is kept whole, because LastIndexOf returns -1. The timestamp is local
            // time with no year.
            var metin = $"[{DateTime.Now:dd.MM HH:mm:ss}] {Kisalt( seviye )} {kisa}: {bicimle( durum, hata )}";
            // Only the exception's type name and message are added, on an indented second line.
            // The stack trace is not written.
            if ( hata is not null )
                metin += Environment.NewLine + "    " + hata.GetType().Name + ": " + hata.Message;
            _saglayici.Yaz( metin );
        }

        /// <summary>
        /// The labels are five characters wide, so the category column lines up. An unmapped level
        /// gets five spaces.
        /// </summary>
        private static string Kisalt( LogLevel s ) => s switch
        {
            LogLevel.Trace => "izle",
            LogLevel.Debug => "ayik",
            LogLevel.Information => "bilgi",
            LogLevel.Warning => "UYARI",
            LogLevel.Error => "HATA ",
            LogLevel.Critical => "KRTK ",
            _ => "     "
        };
    }
}
