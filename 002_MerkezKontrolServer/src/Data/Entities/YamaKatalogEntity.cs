/*
 * Each row is a patch catalog entry that ties a winget package id to automation flags, the state
 * of its download into a local store, and the outcome of the last check. Text properties default
 * to empty strings, while SonDenetim, IndirmeZamani and PaketId stay null until they are filled
 * in.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// Yama Merkezi katalogu.
[Table("yama_katalogu")]
public sealed class YamaKatalogEntity
{
    /// <summary>
    /// Database-generated identity, so leave it at zero when inserting a new row.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [MaxLength(16)]
    [Column("kaynak")]
    public string Kaynak { get; set; } = "liste";

    // Winget paket adı — eşleme anahtarı (Ör: "Microsoft.Edge")
    [MaxLength(128)]
    [Column("winget_id")]
    public string WingetId { get; set; } = "";

    [MaxLength(256)]
    [Column("ad")]
    public string Ad { get; set; } = "";

    // Edge / Chrome / Web Browsers / .NET Runtime / Visual C++
    [MaxLength(64)]
    [Column("kategori")]
    public string Kategori { get; set; } = "";

    // "x64" | "x86" | "neutral"
    [MaxLength(8)]
    [Column("mimari")]
    public string Mimari { get; set; } = "";

    // Virgulle: "Get, Download, Install"
    [MaxLength(128)]
    [Column("turler")]
    public string Turler { get; set; } = "";

    [MaxLength(256)]
    [Column("gerekli")]
    public string Gerekli { get; set; } = "";

    [MaxLength(256)]
    [Column("haric")]
    public string Haric { get; set; } = "";

    [MaxLength(512)]
    [Column("aciklama")]
    public string Aciklama { get; set; } = "";

    // ---- Otomasyon ----
    [Column("otomatik")]
    public bool Otomatik { get; set; }

    /// <summary>
    /// New rows start enabled but not automatic: Etkin starts true while Otomatik starts false.
    /// </summary>
    [Column("etkin")]
    public bool Etkin { get; set; } = true;

    [Column("son_denetim")]
    public DateTimeOffset? SonDenetim { get; set; }

    [MaxLength(512)]
    [Column("uygunluk_sebebi")]
    public string UygunlukSebebi { get; set; } = "";

    // ---- Ag dagitimi ----
    [Column("paket_id")]
    public int? PaketId { get; set; }

    /// <summary>
    /// SonSurum and DepodakiSurum are separate 64-character texts, so any comparison between them
    /// is left to the code that reads them.
    /// </summary>
    [MaxLength(64)]
    [Column("son_surum")]
    public string SonSurum { get; set; } = "";

    [MaxLength(1024)]
    [Column("kurulum_url")]
    public string KurulumUrl { get; set; } = "";

    // Depodaki installer'in SHA-256'si
    [MaxLength(64)]
    [Column("sha256")]
    public string Sha256 { get; set; } = "";

    [MaxLength(16)]
    [Column("kurulum_turu")]
    public string KurulumTuru { get; set; } = "";

    /// <summary>
    /// Mapped with an explicit TEXT column type and no MaxLength, so unlike the other strings it
    /// has no length limit set here.
    /// </summary>
    [Column("sessiz_parametre", TypeName = "TEXT")]
    public string SessizParametre { get; set; } = "";

    // Depodaki dosya adi
    [MaxLength(256)]
    [Column("dosya_adi")]
    public string DosyaAdi { get; set; } = "";

    // Denetim sirasinda olusan hata
    [MaxLength(512)]
    [Column("denetim_hatasi")]
    public string DenetimHatasi { get; set; } = "";

    [Column("indirme_zamani")]
    public DateTimeOffset? IndirmeZamani { get; set; }

    // Depoda gorulen surum
    [MaxLength(64)]
    [Column("depodaki_surum")]
    public string DepodakiSurum { get; set; } = "";

    /// <summary>
    /// Allows up to 512 characters, which is longer than the 256 allowed for DosyaAdi.
    /// </summary>
    [MaxLength(512)]
    [Column("onceki_dosya")]
    public string OncekiDosya { get; set; } = "";

    // ---- Indirme izleme (gorunurluk) ----
    [MaxLength(32)]
    [Column("indirme_durumu")]
    public string IndirmeDurumu { get; set; } = "";

    /// <summary>
    /// IndirmeDurumu and IndirmeHatasi are plain strings, and this entity defines no set of allowed
    /// status values.
    /// </summary>
    [MaxLength(512)]
    [Column("indirme_hatasi")]
    public string IndirmeHatasi { get; set; } = "";

    // Bu indirmeyi kim yapti
    [MaxLength(128)]
    [Column("guncelleyen")]
    public string Guncelleyen { get; set; } = "";
}
