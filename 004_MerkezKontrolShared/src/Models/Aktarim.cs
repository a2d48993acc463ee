namespace MerkezKontrol.Shared.Models;

/// <summary>Ajanın uzaktan (WMI/SMB) kurulum isteği.</summary>
public sealed class DeploymentRequest
{
    public string TargetHost { get; set; } = "";
    public string Domain { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string ServerUrl { get; set; } = "";
    public string AgentInstallerPath { get; set; } = "";
}

public sealed class DeploymentResult
{
    public string? TargetHost { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>Dosya yöneticisinde bir dosya ya da klasör.</summary>
public sealed class FileSystemEntry
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public string Extension { get; set; } = "";
    public DateTimeOffset LastModified { get; set; }
    public DateTimeOffset? Created { get; set; }
    public bool IsReadOnly { get; set; }
}

/// <summary>Dosya aktarımında bir parça (panel ↔ ajan).</summary>
public sealed class FileChunkPayload
{
    public string TransferId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public long TotalSize { get; set; }
    public int ChunkIndex { get; set; }
    public int TotalChunks { get; set; }
    public byte[] Data { get; set; } = [];
    public bool IsLastChunk { get; set; }
    public FileTransferDirection Direction { get; set; }
}

/// <summary>Ekran akışında bir kare: Data düz JPEG, Paket <see cref="KarePaketi"/> biçimi (boş olabilir).</summary>
public sealed class ScreenFrame
{
    public string? AgentId { get; set; }
    public byte[] Data { get; set; } = [];
    public byte[] Paket { get; set; } = [];
}

/// <summary>
/// Ekran karesi paketi (küçük uçlu): bayt 0 tür (1 tam kare, 2 karolar), uint16 genişlik, uint16 yükseklik,
/// uint16 karo sayısı; her karo: uint16 x, y, genişlik, yükseklik, int32 JPEG uzunluğu, JPEG baytları.
/// Tam kare, ekranı kaplayan tek karodur.
/// </summary>
public static class KarePaketi
{
    private const byte TurTamKare = 1, TurKarolar = 2;

    public static byte[] TamKare(byte[] jpeg, int genislik, int yukseklik)
        => Yaz(TurTamKare, new List<(int x, int y, int g, int h, byte[] jpeg)> { (0, 0, genislik, yukseklik, jpeg) }, genislik, yukseklik);

    public static byte[] Karolar(List<(int x, int y, int g, int h, byte[] jpeg)> karolar, int genislik, int yukseklik)
        => Yaz(TurKarolar, karolar, genislik, yukseklik);

    /// <summary>Tam kare paketindeki JPEG; paket karolarsa ya da bozuksa boş dizi.</summary>
    public static byte[] TamKareJpegi(byte[] paket)
    {
        if (paket.Length < 19 || paket[0] != TurTamKare) return [];
        var uzunluk = BitConverter.ToInt32(paket, 15);
        return uzunluk > 0 && 19 + uzunluk <= paket.Length ? paket.Skip(19).Take(uzunluk).ToArray() : [];
    }

    private static byte[] Yaz(byte tur, List<(int x, int y, int g, int h, byte[] jpeg)> karolar, int genislik, int yukseklik)
    {
        var ms = new MemoryStream(7 + karolar.Sum(k => 12 + k.jpeg.Length));
        using (var w = new BinaryWriter(ms))
        {
            w.Write(tur); w.Write((ushort)genislik); w.Write((ushort)yukseklik); w.Write((ushort)karolar.Count);
            foreach (var (x, y, g, h, jpeg) in karolar)
            {
                w.Write((ushort)x); w.Write((ushort)y); w.Write((ushort)g); w.Write((ushort)h);
                w.Write(jpeg.Length); w.Write(jpeg);
            }
        }
        return ms.ToArray();
    }
}
