/*
 * Moves files between this machine and the remote side in chunks, and also lists folders and zips
 * them. Incoming chunks go through WriteChunkAsync. It checks every target with YazmaEngeli
 * through HedefYoluDogrula, opens a stream on chunk 0, keeps the stream in _activeTransfers under
 * the transfer id, and closes it on the last chunk or on a failed write. Outgoing data goes
 * through ReadFileChunksAsync, which cuts a file into payloads that all share one new transfer id.
 * KlasorZiple packs a folder into a temporary zip, and the caller must delete that zip afterwards.
 * ListDirectory returns either the ready drives or one level of a folder.
 */
using MerkezKontrol.Shared.Models;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Agent.Services;

public sealed class FileManagerService
{
    private readonly ILogger<FileManagerService> _logger;
    /// <summary>
    /// Write streams that are still open, keyed by TransferId. An entry lives from chunk 0 until
    /// the chunk with IsLastChunk arrives or a write throws.
    /// </summary>
    private readonly Dictionary<string, FileStream> _activeTransfers = new();

    public FileManagerService(ILogger<FileManagerService> logger)
    {
        _logger = logger;
    }

    // Calistirilabilir/zararli yuklenebilecek ve otomatik calisma yolu olan uzantilar
    private static readonly string[] CalistirilabilirUzantilar =
    {
        ".exe", ".dll", ".sys", ".com", ".scr", ".cpl", ".ocx", ".drv",
        ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".wsh", ".hta", ".msi", ".msp", ".msc", ".lnk", ".reg", ".jar"
    };

    /// <summary>
    /// Ajan uzerine dosya yazmadan ONCE hedef yolun engelli olup olmadigini denetler:
    /// sistem klasoru, Startup klasorleri, ajanin kendi klasorleri ve program dosyalari
    /// hedefleri reddedilir. null doner = izin var, aksi hata mesaji.
    /// </summary>
    internal static string? YazmaEngeli(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "Hedef yol bos olamaz.";

        // Yol gezinmesi: ".." parcasi iceren hedefler reddedilir
        foreach (var parca in path.Replace('/', Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar))
            if (parca == "..") return "Hedef yol ust klasore cikamaz.";

        // Every check below runs on tam, the absolute path, not on the path as it was sent.
        string tam;
        // Windows'ta kisa (8.3) adlar ve baglanti noktalari da cozulur; korunan klasor baska adla gecemez.
        try { tam = Path.GetFullPath(path); if (OperatingSystem.IsWindows() && tam.Length > 2 && tam[1] == ':') tam = DosyaIslemleri.GercekYol(tam); }
        catch { return "Hedef yol gecersiz."; }

        // A target is refused when it equals one of these folders or lies anywhere inside one.
        // GetFolderPath can return an empty string, and such entries are skipped in the loop
        // below.
        var engelliDizinler = new List<string?>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),  // ProgramData Startup
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),        // kullanici Startup
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MerkezKontrol"),
            Path.GetDirectoryName(Environment.ProcessPath) ?? ""                 // ajanin kendi klasoru
        };
        foreach (var e in engelliDizinler.Where(e => !string.IsNullOrEmpty(e)))
        {
            // The trailing separator is trimmed and then added back for the prefix test. That way
            // "C:\Windows\" and "C:\Windows" compare alike, and "C:\WindowsOld\a.txt" does not
            // match "C:\Windows".
            var ed = Path.GetFullPath(e!).TrimEnd(Path.DirectorySeparatorChar);
            if (tam.StartsWith(ed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(tam, ed, StringComparison.OrdinalIgnoreCase))
                return "Bu konuma yazma izni yok: " + e;
        }

        // Program roots block only the executable extensions listed above; any other file type may
        // still be written there.
        var programKokleri = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
        };
        var uzanti = Path.GetExtension(tam);
        // The extension comparison ignores case, so ".EXE" counts as ".exe". A file with no
        // extension gives an empty string and passes this check.
        if (CalistirilabilirUzantilar.Contains(uzanti, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var kok in programKokleri.Where(e => !string.IsNullOrEmpty(e)))
            {
                var kokTam = Path.GetFullPath(kok).TrimEnd(Path.DirectorySeparatorChar);
                // Only paths inside a program root are tested here; the root path itself does not
                // match.
                if (tam.StartsWith(kokTam + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return $"Program klasorlerine calistirilabilir dosya yazilamaz ({uzanti}). Yazilim kurmak icin Yazilim Dagitimi bolumunu kullanin.";
            }
        }

        // Sistem diskinin (Windows surucusu) kokune dogrudan calistirilabilir dosya da engelli;
        // diger disklerin kokleri acik kalir.
        var windowsDizini = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Falls back to "C:\" when the Windows folder path comes back empty.
        var sistemKoku = (windowsDizini.Length > 0 ? Path.GetPathRoot(windowsDizini) : null) ?? "C:\\";
        // Example with Windows on C: "C:\setup.exe" has directory "C:\", which equals its root
        // "C:\" and the system root, so it is refused. "D:\setup.exe" and "C:\tools\setup.exe"
        // pass this check.
        if (CalistirilabilirUzantilar.Contains(uzanti, StringComparer.OrdinalIgnoreCase)
            && string.Equals(Path.GetDirectoryName(tam), Path.GetPathRoot(tam), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetPathRoot(tam), sistemKoku, StringComparison.OrdinalIgnoreCase))
            return $"Sistem diskinin kokune calistirilabilir dosya yazilamaz ({uzanti}).";

        // null means the write is allowed.
        return null;
    }

    /// <summary>
    /// Turns a refusal from YazmaEngeli into an UnauthorizedAccessException, so the write never
    /// starts.
    /// </summary>
    internal static void HedefYoluDogrula(string path)
    {
        var hata = YazmaEngeli(path);
        if (hata != null) throw new UnauthorizedAccessException(hata);
    }

    public async Task WriteChunkAsync(FileChunkPayload chunk)
    {
        // The path is checked on every chunk, not only on chunk 0.
        HedefYoluDogrula(chunk.RemotePath);
        var key = chunk.TransferId;

        // Chunk 0 creates the file or truncates it if it exists (FileMode.Create). No other chunk
        // index is checked, so chunks must arrive in order.
        if (chunk.ChunkIndex == 0)
        {
            var dir = Path.GetDirectoryName(chunk.RemotePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // An earlier transfer to the same file whose last chunk never came is closed first, so
            // its lock does not refuse this one. FileStream.Name is the absolute path.
            var tamYol = Path.GetFullPath(chunk.RemotePath);
            // ToList takes a snapshot first, because removing entries while the dictionary is
            // being enumerated would throw.
            foreach (var eski in _activeTransfers.Where(t => string.Equals(t.Value.Name, tamYol, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                eski.Value.Dispose();
                _activeTransfers.Remove(eski.Key);
            }

            // FileShare.None keeps the file locked for the whole transfer, and the stream stays
            // open until a chunk with IsLastChunk arrives or a write fails.
            var fs = new FileStream(chunk.RemotePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
            _activeTransfers[key] = fs;
        }

        // A chunk whose transfer was never opened, or was already closed by its last chunk or a
        // failure, is dropped without any error.
        if (_activeTransfers.TryGetValue(key, out var stream))
        {
            try
            {
                // Data is appended at the current stream position, so the file content follows the
                // order in which chunks arrive.
                await stream.WriteAsync(chunk.Data);
                if (chunk.IsLastChunk)
                {
                    await stream.FlushAsync();
                    await stream.DisposeAsync();
                    _activeTransfers.Remove(key);
                    _logger.LogInformation("Dosya transferi tamamlandı: {Path}", chunk.RemotePath);
                }
            }
            catch
            {
                // A failed write (a full disk) ends the transfer and releases the file.
                _activeTransfers.Remove(key);
                await stream.DisposeAsync();
                // The exception is rethrown after cleanup, so the caller still sees the failure.
                throw;
            }
        }
    }

    /// <summary>
    /// An empty path or "/" lists the drives that are ready instead of a folder.
    /// </summary>
    public List<FileSystemEntry> ListDirectory(string path)
    {
        var result = new List<FileSystemEntry>();

        if (string.IsNullOrEmpty(path) || path == "/")
        {
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                // For a drive, Size is the used space: 500 GB total minus 120 GB free gives 380
                // GB. LastModified is the current time.
                result.Add(new FileSystemEntry
                {
                    Name = drive.Name,
                    FullPath = drive.RootDirectory.FullName,
                    IsDirectory = true,
                    Size = drive.TotalSize - drive.AvailableFreeSpace,
                    LastModified = DateTimeOffset.UtcNow
                });
            }
            return result;
        }

        var dirInfo = new DirectoryInfo(path);
        // A missing folder returns an empty list, the same result as an empty folder.
        if (!dirInfo.Exists) return result;

        // Folders are listed before files. If enumeration itself fails, the error is logged and
        // the entries gathered so far are returned.
        try
        {
            foreach (var dir in dirInfo.EnumerateDirectories())
            {
                try
                {
                    result.Add(new FileSystemEntry
                    {
                        Name = dir.Name,
                        FullPath = dir.FullName,
                        IsDirectory = true,
                        LastModified = dir.LastWriteTimeUtc,
                        Created = dir.CreationTimeUtc
                    });
                }
                catch (UnauthorizedAccessException) { }
            }

            foreach (var file in dirInfo.EnumerateFiles())
            {
                try
                {
                    result.Add(new FileSystemEntry
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        IsDirectory = false,
                        Size = file.Length,
                        Extension = file.Extension,
                        LastModified = file.LastWriteTimeUtc,
                        Created = file.CreationTimeUtc,
                        IsReadOnly = file.IsReadOnly
                    });
                }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dizin listelenirken hata: {Path}", path);
        }

        return result;
    }

    /// <summary>
    /// Klasoru ZIP'leyip gecici dosya yolunu doner; cagiran isi bitince dosyayi silmelidir.
    /// Siniri asan klasorde InvalidOperationException.
    /// </summary>
    public string KlasorZiple(string klasorYolu, long enBuyukHam, long enBuyukZip)
    {
        // Walks the tree twice: once to sum sizes, once to write the zip.
        var kok = new DirectoryInfo(klasorYolu);
        if (!kok.Exists) throw new DirectoryNotFoundException("Klasor bulunamadi: " + klasorYolu);

        // 1) Ham boyut toplama — ilk asimda dur, hedef diskini doldurmasin
        long ham = 0;
        int dosyaSayi = 0;
        foreach (var fi in GuvenliDosyalar(kok))
        {
            ham += fi.Length;
            dosyaSayi++;
            // The walk stops at the first file that pushes the running total past the limit. With
            // a 100 MB limit, it throws as soon as the sum exceeds 104857600 bytes, without
            // reading the rest of the tree.
            if (ham > enBuyukHam)
                throw new InvalidOperationException(
                    $"Klasor cok buyuk: icerik {enBuyukHam / 1048576} MB sinirini asiyor. " +
                    "Alt klasorleri ayri ayri indirin.");
        }
        // Also thrown when every subfolder was unreadable, because skipped folders add no files.
        if (dosyaSayi == 0) throw new InvalidOperationException("Klasor bos (ya da icerigi okunamiyor).");

        // Disk kontrolu: ham boyut + 1 GB emniyet payi
        try
        {
            var disk = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!);
            // 1L << 30 is 1 GB. For a 2 GB folder, 3 GB must be free on the drive that holds the
            // temp folder.
            var tahminiBesleme = ham + (1L << 30); // ham boyut + 1 GB tampon
            if (disk.IsReady && disk.AvailableFreeSpace < tahminiBesleme)
                throw new InvalidOperationException(
                    $"Bilgisayarin {disk.Name} diskinde yeterli bos alan yok: " +
                    $"klasor sikistirilirken {tahminiBesleme / 1048576} MB gerekir, " +
                    $"{disk.AvailableFreeSpace / 1048576} MB bos.");
        }
        catch (InvalidOperationException) { throw; }
        catch { /* disk bilgisi alinamadi — yine devam et */ }

        // The "N" format gives 32 hex digits with no dashes, so each call gets its own file.
        var tempZip = Path.Combine(Path.GetTempPath(), $"mk-indir-{Guid.NewGuid():N}.zip");
        try
        {
            // baseLen counts the separator. For kok "C:\Data", baseLen is 8, so "C:\Data\a\b.txt"
            // becomes the entry "a/b.txt".
            var baseLen = kok.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
            using (var zip = System.IO.Compression.ZipFile.Open(tempZip, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The tree is enumerated again, so files that changed after the first pass are
                // read as they are now.
                foreach (var fi in GuvenliDosyalar(kok))
                {
                    try
                    {
                        var goreli = fi.FullName.Length > baseLen
                            ? fi.FullName[baseLen..]
                            : fi.Name;
                        zip.CreateEntryFromFile(fi.FullName, goreli.Replace(Path.DirectorySeparatorChar, '/'));
                    }
                    catch (Exception entryEx)
                    {
                        _logger.LogWarning("[DOSYA] Zip'e eklenemedi: {Yol} ({Hata})", fi.FullName, entryEx.Message);
                        // Diger dosyalarla devam — kismi ZIP, atlanan dosyalar loglanir
                    }
                }
            }

            var zipBoyut = new FileInfo(tempZip).Length;
            // The compressed size can only be checked after the zip is fully written, so an
            // oversized zip is deleted here.
            if (zipBoyut > enBuyukZip)
            {
                File.Delete(tempZip);
                throw new InvalidOperationException(
                    $"Sikistirilmis klasor {zipBoyut / 1048576} MB oldu; " +
                    $"indirme siniri {enBuyukZip / 1048576} MB. Alt klasorleri ayri ayri indirin.");
            }

            return tempZip;
        }
        catch
        {
            // Basarisiz indirmede temp'te yarim ZIP kalmasin
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            // Rethrows the original exception after the half-written zip has been removed.
            throw;
        }

        // Baglanti (reparse point) klasorleri atlanir — kokten disari cikilmaz
        static IEnumerable<FileInfo> GuvenliDosyalar(DirectoryInfo kok)
        {
            // Walks the tree depth-first with an explicit stack. If a folder's files can't be
            // read, its subfolders are skipped too. If only the subfolder list fails, the files
            // already yielded still count.
            var sira = new Stack<DirectoryInfo>();
            sira.Push(kok);
            while (sira.Count > 0)
            {
                var d = sira.Pop();
                FileInfo[] dosyalar;
                try { dosyalar = d.GetFiles(); } catch { continue; }
                foreach (var f in dosyalar) yield return f;

                DirectoryInfo[] altlar;
                try { altlar = d.GetDirectories(); } catch { continue; }
                foreach (var alt in altlar)
                {
                    if (alt.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // link atla
                    sira.Push(alt);
                }
            }
        }
    }

    /// <summary>
    /// A missing file yields no chunks at all.
    /// </summary>
    public async IAsyncEnumerable<FileChunkPayload> ReadFileChunksAsync(string filePath, int chunkSize = 65536, string? gorunenAd = null)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists) yield break;

        // For 150000 bytes with 65536-byte chunks, 150000 / 65536 is about 2.29, which rounds up
        // to 3 chunks; the last chunk carries 18928 bytes. An empty file gives 0 chunks, and
        // nothing is yielded.
        var totalChunks = (int)Math.Ceiling((double)fileInfo.Length / chunkSize);
        var transferId = Guid.NewGuid().ToString("N");
        var chunkIndex = 0;

        // The share flags let other processes keep writing to the file or delete it while it is
        // read.
        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, chunkSize, true);
        try
        {
            var buffer = new byte[chunkSize];
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
            {
                // gorunenAd verilmisse dosya adi yerine o gonderilir
                var chunk = new FileChunkPayload
                {
                    TransferId = transferId,
                    FileName = gorunenAd ?? fileInfo.Name,
                    RemotePath = filePath,
                    TotalSize = fileInfo.Length,
                    ChunkIndex = chunkIndex,
                    TotalChunks = totalChunks,
                    Data = (bytesRead == chunkSize ? buffer : buffer[..bytesRead]).ToArray(),
                    IsLastChunk = chunkIndex == totalChunks - 1,
                    Direction = FileTransferDirection.Download
                };
                yield return chunk;
                chunkIndex++;
            }
        }
        finally
        {
            // This runs also when the consumer stops early, because ending an await foreach
            // disposes the enumerator.
            await stream.DisposeAsync();
        }
    }
}
