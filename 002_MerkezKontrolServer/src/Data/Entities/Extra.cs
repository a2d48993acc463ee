/*
 * Two Entity Framework entity classes map desktop templates and per-machine applied desktop state
 * to the masaustu_sablonlari and masaustu_durumlari tables. Property initializers give a new
 * template its defaults: enabled, background color #0f172a, text color #ffffff, text size 16, box
 * opacity 45 and a 30-minute refresh. Rows read from the database carry their stored values
 * instead. A state row points at a template only through the integer SablonId, since no navigation
 * property or foreign key attribute ties the two classes together.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

/// <summary>
/// Admin tarafindan tanimlanan masaustu (duvar kagidi) sablonu.
/// </summary>
[Table("masaustu_sablonlari")]
public sealed class MasaustuSablonEntity
{
    /// <summary>
    /// The database assigns Id on insert, so a new template's Id stays 0 until it is saved.
    /// </summary>
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>Bos ise genel (tum tesisler). Doluysa yalniz o tesise uygulanir.</summary>
    [Column("facility_id")]
    public int? FacilityId { get; set; }

    [Column("ad")]
    [MaxLength(120)]
    public string Ad { get; set; } = "";

    [Column("etkin")]
    public bool Etkin { get; set; } = true;

    /// <summary>Arka plan dosyasi; bos olabilir.</summary>
    [Column("arka_plan_dosya")]
    [MaxLength(200)]
    public string ArkaPlanDosya { get; set; } = "";

    /// <summary>
    /// The nine-character limit on this and on YaziRengi holds the seven-character defaults such as
    /// #0f172a, with two characters to spare.
    /// </summary>
    [Column("arka_plan_rengi")]
    [MaxLength(9)]
    public string ArkaPlanRengi { get; set; } = "#0f172a";

    [Column("duvar_kagidi_acik")]
    public bool DuvarKagidiAcik { get; set; } = true;

    /// <summary>
    /// One comma-separated string whose default names five entries; the whole list must fit in 400
    /// characters.
    /// </summary>
    [Column("alanlar")]
    [MaxLength(400)]
    public string Alanlar { get; set; } = "bilgisayar,kullanici,ip,kunye,tesis";

    [Column("ek_metin")]
    [MaxLength(500)]
    public string EkMetin { get; set; } = "";

    [Column("yazi_rengi")]
    [MaxLength(9)]
    public string YaziRengi { get; set; } = "#ffffff";

    [Column("yazi_boyutu")]
    public int YaziBoyutu { get; set; } = 16;

    [Column("konum")]
    [MaxLength(16)]
    public string Konum { get; set; } = "sag-ust";

    [Column("kutu_saydamligi")]
    public int KutuSaydamligi { get; set; } = 45;

    [Column("sigdirma")]
    [MaxLength(16)]
    public string Sigdirma { get; set; } = "doldur";

    [Column("yenileme_dakika")]
    public int YenilemeDakika { get; set; } = 30;

    /// <summary>True ise istemci her monitorde ayri ayri uygular.</summary>
    [Column("tum_monitorler")]
    public bool TumMonitorler { get; set; }

    /// <summary>Windows kilit ekraninin arka planina da yazilsin mi.</summary>
    [Column("kilit_ekrani_acik")]
    public bool KilitEkraniAcik { get; set; }

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [Column("created_by")]
    [MaxLength(128)]
    public string CreatedBy { get; set; } = "";

    [Column("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [Column("updated_by")]
    [MaxLength(128)]
    public string UpdatedBy { get; set; } = "";
}

/// <summary>Makine basina son uygulanan masaustu durumu.</summary>
[Table("masaustu_durumlari")]
public sealed class MasaustuDurumEntity
{
    /// <summary>
    /// AgentId is the primary key, so each agent has at most one state row, and a later report has
    /// to update that row because inserting a second one with the same key fails.
    /// </summary>
    [Key]
    [Column("agent_id")]
    [MaxLength(128)]
    public string AgentId { get; set; } = "";

    [Column("sablon_id")]
    public int SablonId { get; set; }

    [Column("imza")]
    [MaxLength(128)]
    public string Imza { get; set; } = "";

    /// <summary>Istemcinin raporladigi uygulanan tur.</summary>
    [Column("uygulanan")]
    [MaxLength(64)]
    public string Uygulanan { get; set; } = "";

    /// <summary>Istemcinin raporladigi hata.</summary>
    [Column("hata")]
    [MaxLength(300)]
    public string? Hata { get; set; }

    /// <summary>
    /// Defaults to the UTC moment the object is constructed.
    /// </summary>
    [Column("zaman")]
    public DateTimeOffset Zaman { get; set; } = DateTimeOffset.UtcNow;
}
