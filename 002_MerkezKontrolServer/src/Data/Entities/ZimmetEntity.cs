/*
 * Maps one assignment per row of the zimmetler table, linking an asset (name, type, model, serial
 * and tag numbers) to a person (name, user name, e-mail, unit). Status is a short string held in
 * Durum and matched against the class constants, with separate approval, rejection and return
 * columns beside it. The class holds data only and enforces no status transitions itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Cihaz / lisans zimmet kaydi - imzali-onay iki asamali feature'inin veritabani
/// satiri. Her satir bir fiziksel/atanabilir varlik (laptop, kamera, MFA
/// lisansi vb.) ile bir kisi arasindaki zimmet iliskisini temsil eder.
///
/// Durumlar:
///   onay_bekliyor -> onaylandi / reddedildi / iade
/// </summary>
[Table("zimmetler")]
public sealed class ZimmetEntity
{
    // Durum sabitleri.
    public const string OnayBekliyor = "onay_bekliyor";
    /// <summary>
    /// These literals are what gets stored in durum, so changing one breaks matching against rows
    /// already written.
    /// </summary>
    public const string Onaylandi = "onaylandi";
    public const string Reddedildi = "reddedildi";
    public const string Iade = "iade";

    /// <summary>
    /// The database assigns the identity on insert, so a new instance reads 0 until saved.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    [MaxLength(64)]
    [Column("agent_id")]
    public string AgentId { get; set; } = "";

    [MaxLength(128)]
    [Column("varlik_adi")]
    public string VarlikAdi { get; set; } = "";

    [MaxLength(32)]
    [Column("varlik_turu")]
    public string VarlikTuru { get; set; } = "";

    [MaxLength(128)]
    [Column("marka_model")]
    public string MarkaModel { get; set; } = "";

    [MaxLength(64)]
    [Column("seri_no")]
    public string SeriNo { get; set; } = "";

    [MaxLength(64)]
    [Column("kunye_no")]
    public string KunyeNo { get; set; } = "";

    [MaxLength(128)]
    [Column("kisi_ad")]
    public string KisiAd { get; set; } = "";

    [MaxLength(128)]
    [Column("kisi_kullanici")]
    public string KisiKullanici { get; set; } = "";

    [MaxLength(255)]
    [Column("kisi_eposta")]
    public string KisiEposta { get; set; } = "";

    [MaxLength(128)]
    [Column("kisi_birim")]
    public string KisiBirim { get; set; } = "";

    /// <summary>
    /// The default equals OnayBekliyor, so a new record starts pending; every constant fits the
    /// 16-character limit, the longest being 13.
    /// </summary>
    [MaxLength(16)]
    [Column("durum")]
    public string Durum { get; set; } = "onay_bekliyor";

    /// <summary>
    /// UtcNow is captured when the object is constructed, not when it is saved.
    /// </summary>
    [Column("teslim_tarihi")]
    public DateTimeOffset TeslimTarihi { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// There is no default, so this stays null until a caller sets it.
    /// </summary>
    [Column("onay_zamani")]
    public DateTimeOffset? OnayZamani { get; set; }

    [MaxLength(160)]
    [Column("onay_bilgisi")]
    public string OnayBilgisi { get; set; } = "";

    [Column("iade_zamani")]
    public DateTimeOffset? IadeZamani { get; set; }

    [MaxLength(128)]
    [Column("iade_alan")]
    public string IadeAlan { get; set; } = "";

    /// <summary>
    /// The text column type means the note has no length cap, unlike the other string columns.
    /// </summary>
    [Column("aciklama", TypeName = "text")]
    public string? Aciklama { get; set; }

    /// <summary>
    /// Onay/red formuna deep-link ile erismek icin belirtec.
    /// </summary>
    [MaxLength(48)]
    [Column("onay_belirteci")]
    public string OnayBelirteci { get; set; } = "";

    [MaxLength(500)]
    [Column("red_gerekcesi")]
    public string RedGerekcesi { get; set; } = "";

    /// <summary>
    /// Only the raw key is mapped; the class has no navigation property.
    /// </summary>
    [Column("facility_id")]
    public int? FacilityId { get; set; }

    /// <summary>Zimmeti olusturan kisi.</summary>
    [MaxLength(128)]
    [Column("olusturan")]
    public string Olusturan { get; set; } = "";

    [Column("olusturma")]
    public DateTimeOffset Olusturma { get; set; } = DateTimeOffset.UtcNow;
}
