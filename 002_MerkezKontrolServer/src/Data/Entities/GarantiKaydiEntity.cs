/*
 * Keeps one garanti_kayitlari row per agent, because the string AgentId is the key, holding
 * product identity fields, optional start and end dates, and bookkeeping for queries.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("garanti_kayitlari")]
public class GarantiKaydiEntity
{
    /// <summary>
    /// AgentId is the primary key, so it must be unique: a second record for the same agent has to
    /// update this row rather than add another.
    /// </summary>
    [Key, Column("agent_id"), MaxLength(64)]   public string AgentId        { get; set; } = "";
    [Column("uretici"),                MaxLength(150)]  public string Uretici       { get; set; } = "";
    [Column("seri_no"),                MaxLength(100)]  public string SeriNo        { get; set; } = "";
    [Column("sku"),                    MaxLength(100)]  public string Sku           { get; set; } = "";
    [Column("urun_adi"),               MaxLength(200)]  public string UrunAdi      { get; set; } = "";
    [Column("garanti_baslangic")]                       public DateTime? GarantiBaslangic { get; set; }
    [Column("garanti_bitis")]                           public DateTime? GarantiBitis     { get; set; }
    [Column("kaynak"),                 MaxLength(20)]   public string Kaynak        { get; set; } = "";
    /// <summary>
    /// SonSorgu is nullable, and SorguSayisi starts at 0.
    /// </summary>
    [Column("son_sorgu")]                               public DateTime? SonSorgu   { get; set; }
    [Column("sorgu_sayisi")]                            public int SorguSayisi      { get; set; }
    [Column("durum"),                  MaxLength(20)]   public string Durum        { get; set; } = "";
    /// <summary>
    /// SonHata has no MaxLength, so its column width is left to the provider's default.
    /// </summary>
    [Column("son_hata")]                                public string SonHata      { get; set; } = "";
    /// <summary>
    /// Guncelleme is a non-nullable DateTime with no initializer, so it holds DateTime.MinValue
    /// unless it is set.
    /// </summary>
    [Column("guncelleme")]                              public DateTime Guncelleme  { get; set; }
}
