/*
 * Join row linking an ip_groups entry to a scan credential with a Priority, exposing both sides
 * through navigation properties bound by GroupId and CredentialId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MerkezKontrol.Server.Data.Entities;

[Table("group_credentials")]
public sealed class GroupCredentialEntity
{
    [Key, Column("id"), DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    [Column("group_id")]      public int GroupId { get; set; }
    [Column("credential_id")] public int CredentialId { get; set; }
    /// <summary>
    /// Priority defaults to 1.
    /// </summary>
    [Column("priority")]      public int Priority { get; set; } = 1;

    [ForeignKey("GroupId")]       public IpGroupEntity? Group { get; set; }
    [ForeignKey("CredentialId")]  public ScanCredentialEntity? Credential { get; set; }
}
