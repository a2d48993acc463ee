/*
 * Plain data classes that carry version status, release notes and download progress for the
 * settings version card. The only logic is in Maddeler, which turns a release note's text into a
 * list of lines.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

// ─────────────────────────────────────────────────────────────────
// Ayarlar → Sürüm kartı için sürüm durumu ve indirme durumu verileri.
public sealed class SurumDurumDto
{
    public string Mevcut { get; set; } = "";
    public string DagitilanAjan { get; set; } = "";
    public string SonSurum { get; set; } = "";
    public bool YeniVar { get; set; }
    public List<SurumNotuDto> Yeniler { get; set; } = new();
    // Son denetimin zamanı.
    public DateTime? SonDenetim { get; set; }
    // En son sağlıklı denetimin zamanı.
    public DateTime? SonBasarili { get; set; }
    public string Adres { get; set; } = "";
    public bool KritikVar { get; set; }
    public SurumNotuDto? BuSurum { get; set; }
    public List<SurumNotuDto> Gecmis { get; set; } = new();
    public string Hata { get; set; } = "";
    public bool Acik { get; set; } = true;
}

public sealed class SurumNotuDto
{
    public string Surum { get; set; } = "";
    public string Tarih { get; set; } = "";
    public string Notlar { get; set; } = "";
    public string Ajan { get; set; } = "";
    public bool Kritik { get; set; }
    // İndirilebilir paketin dosya bilgileri (boyut + dosya).
    public IndirmeDto? Indir { get; set; }

    /// <summary>
    /// Drops carriage returns, splits on newlines, trims each line and discards empty or
    /// whitespace-only ones, so a null Notlar gives an empty sequence. For example, "a\r\n\r\n b "
    /// yields "a" and "b".
    /// </summary>
    public IEnumerable<string> Maddeler => (Notlar ?? "")
        .Replace("\r", "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

// Paket dosya bilgisi: Boyut = toplam bayt, Dosya = dosya yolu.
public sealed class IndirmeDto
{
    public long Boyut { get; set; }
    public string Dosya { get; set; } = "";
}

public sealed class IndirDurumDto
{
    /// <summary>
    /// Starts as "yok" until something sets another stage; the other fields keep their empty or
    /// zero defaults.
    /// </summary>
    public string Asama { get; set; } = "yok";
    public string Surum { get; set; } = "";
    public long Inen { get; set; }
    public long Toplam { get; set; }
    public string Dosya { get; set; } = "";
    public string Hata { get; set; } = "";
}
