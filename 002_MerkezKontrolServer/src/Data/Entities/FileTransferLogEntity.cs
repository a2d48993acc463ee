/*
 * Logs a single file transfer with the agent, the admin user name, the file name and path, a
 * Direction string of up to 16 characters, the byte size, a success flag and the time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("file_transfer_logs")]
public sealed class FileTransferLogEntity
{
    [Key, Column("id")] public int Id { get; set; }

    [MaxLength(64), Column("agent_id")]    public string AgentId    { get; set; } = string.Empty;
    [MaxLength(128), Column("admin_user")] public string AdminUser  { get; set; } = string.Empty;
    [MaxLength(512), Column("file_name")]  public string FileName   { get; set; } = string.Empty;
    [MaxLength(1024), Column("file_path")] public string FilePath   { get; set; } = string.Empty;
    [MaxLength(16), Column("direction")]   public string Direction  { get; set; } = string.Empty;
    /// <summary>
    /// FileSize is a long, so sizes beyond 2 GB fit.
    /// </summary>
    [Column("file_size")]                  public long FileSize     { get; set; }
    [Column("success")]                    public bool Success      { get; set; }
    /// <summary>
    /// TransferredAt defaults to the UTC time the object is constructed.
    /// </summary>
    [Column("transferred_at")]             public DateTimeOffset TransferredAt { get; set; } = DateTimeOffset.UtcNow;
}
