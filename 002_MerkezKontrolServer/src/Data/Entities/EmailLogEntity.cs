/*
 * Records one outgoing mail attempt in email_logs with the recipient, subject, a MailType tag, a
 * success flag and error text, keyed by a long Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("email_logs")]
public sealed class EmailLogEntity
{
    [Key, Column("id")] public long Id { get; set; }
    [Column("recipient"), MaxLength(512)] public string Recipient { get; set; } = "";
    [Column("subject"), MaxLength(512)] public string Subject { get; set; } = "";
    [Column("mail_type"), MaxLength(64)] public string MailType { get; set; } = "";
    [Column("is_success")] public bool IsSuccess { get; set; }
    [Column("error_message"), MaxLength(1024)] public string ErrorMessage { get; set; } = "";
    /// <summary>
    /// SentAt is a DateTime taken from DateTime.UtcNow rather than a DateTimeOffset, so the stored
    /// value carries no offset.
    /// </summary>
    [Column("sent_at")] public DateTime SentAt { get; set; } = DateTime.UtcNow;
}
