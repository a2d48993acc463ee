namespace MerkezKontrol.Server.Data.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

// ------------------------------------------------------------------
// Alarm Motoru — Tetiklenen Alarm Kaydi (v7.0)
//
// Aciklama: Bir AlertRule eslestiginde burada bir kayit olusturulur.
// Kural silinse bile log kaydi korunur (bagimsiz saklanan alanlar).
// ------------------------------------------------------------------
[Table("alert_logs")]
public sealed class AlertLogEntity
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
    public long Id { get; set; }

    /// <summary>
    /// A plain integer with no navigation or foreign key declared here, so a log row can outlive
    /// the rule it points to.
    /// </summary>
    [Column("rule_id")]                          public int    RuleId      { get; set; }
    [MaxLength(128), Column("agent_id")]         public string AgentId     { get; set; } = "";
    [MaxLength(128), Column("machine_name")]     public string MachineName { get; set; } = "";
    [MaxLength(50),  Column("metric")]           public string Metric      { get; set; } = "";
    /// <summary>
    /// Value is a double while Threshold is an int, for example 93.4 measured against 90.
    /// </summary>
    [Column("value")]                            public double Value       { get; set; }
    [Column("threshold")]                        public int    Threshold   { get; set; }
    [MaxLength(500), Column("message")]          public string Message     { get; set; } = "";

    // v3.29.1 — Tek-tik eylem checkbox'i: tetikleyici agent'ta otomatik çalışan komut + sonuç
    [MaxLength(500), Column("eylem_komut")]       public string?  EylemKomut { get; set; }
    /// <summary>
    /// No MaxLength, unlike EylemKomut. The action fields are nullable, so a log with no action
    /// leaves all three null.
    /// </summary>
    [Column("eylem_sonuc")]                       public string?  EylemSonuc { get; set; }
    [Column("eylem_zamani")]                      public DateTime? EylemZamani { get; set; }

    [Column("created_at")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
