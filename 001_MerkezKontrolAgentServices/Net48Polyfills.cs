// net48 (Mono) hedefi için: .NET 5+ API'lerinden ajanın kullandığı ve PolySharp/Polyfill'in vermediği parçalar.
#if NETFRAMEWORK
using System.IO.Compression;
using System.Text;

namespace System.Threading
{
    public sealed class PeriodicTimer : IDisposable
    {
        private readonly TimeSpan _aralik;
        private readonly CancellationTokenSource _kapat = new();
        private DateTime _sonraki;

        public PeriodicTimer(TimeSpan period) { _aralik = period; _sonraki = DateTime.UtcNow + period; }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            using var bagli = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _kapat.Token);
            var bekle = _sonraki - DateTime.UtcNow;
            try { if (bekle > TimeSpan.Zero) await Task.Delay(bekle, bagli.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_kapat.IsCancellationRequested) { return false; }
            _sonraki = DateTime.UtcNow + _aralik;
            return !_kapat.IsCancellationRequested;
        }

        public void Dispose() { try { _kapat.Cancel(); } catch (ObjectDisposedException) { } }
    }
}

namespace System.Runtime.CompilerServices
{
    // Dizi dilimi (a[1..]) için derleyicinin aradığı yardımcı; mscorlib'de yok.
    internal static class RuntimeHelpers
    {
        // Bu tip mscorlib'dekini gölgelediği için string 'fixed' desteğini oradan okur.
        public static int OffsetToStringData { get; } = (int)typeof(string).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (bas, uzunluk) = range.GetOffsetAndLength(array.Length);
            var sonuc = new T[uzunluk];
            Array.Copy(array, bas, sonuc, 0, uzunluk);
            return sonuc;
        }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Text
{
    // .NET Framework/Mono kod sayfalarını kendisi sağlar: sağlayıcı hiçbir şeyi üstlenmez (null → yerleşik kodlama).
    public sealed class CodePagesEncodingProvider : EncodingProvider
    {
        public static EncodingProvider Instance { get; } = new CodePagesEncodingProvider();
        public override Encoding? GetEncoding(int codepage) => null;
        public override Encoding? GetEncoding(string name) => null;
    }
}

namespace MerkezKontrol.Agent
{
    internal static class Net48Uzantilari
    {
        extension(Environment)
        {
            public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;

            // Mono'da ana modül mono'nun kendisidir: ajanın yolu giriş derlemesidir.
            public static string? ProcessPath => Type.GetType("Mono.Runtime") is not null
                ? System.Reflection.Assembly.GetEntryAssembly()?.Location
                : System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(Task gorev)
        {
            public bool IsCompletedSuccessfully => gorev.Status == TaskStatus.RanToCompletion;
        }

        extension(System.Windows.Forms.Application)
        {
            // .NET Framework'te DPI ayarı manifest/app.config ile yapılır.
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mod) => false;
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string kaynak, string hedef, bool overwriteFiles)
            {
                using var zip = ZipFile.OpenRead(kaynak);
                zip.ExtractToDirectory(hedef, overwriteFiles); // Polyfill'in ZipArchive uzantısı
            }
        }

        public static string Replace(this string s, string eski, string yeni, StringComparison karsilastirma)
        {
            var sb = new StringBuilder();
            int i = 0, j;
            while (eski.Length > 0 && (j = s.IndexOf(eski, i, karsilastirma)) >= 0) { sb.Append(s, i, j - i).Append(yeni); i = j + eski.Length; }
            return sb.Append(s, i, s.Length - i).ToString();
        }
    }
}
#endif
