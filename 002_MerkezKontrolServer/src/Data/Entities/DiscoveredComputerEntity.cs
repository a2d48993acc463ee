/*
 * Maps computers found in a directory to discovered_computers. Each row keeps identity fields
 * (name, DNS host name, domain, OU path, distinguished name) together with network details and
 * whether an agent is linked. SourceType defaults to AD, and both FirstDiscovered and
 * LastSeenInDirectory start at the time the object is created.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("discovered_computers")]
public sealed class DiscoveredComputerEntity
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
    public int Id { get; set; }

    [MaxLength(128), Column("name")]               public string  Name                { get; set; } = string.Empty;
    [MaxLength(256), Column("dns_host_name")]      public string  DnsHostName         { get; set; } = string.Empty;
    [MaxLength(128), Column("domain")]             public string  Domain              { get; set; } = string.Empty;
    [MaxLength(45),  Column("ip_address")]         public string  IpAddress           { get; set; } = string.Empty;
    [MaxLength(20),  Column("mac_address")]        public string  MacAddress          { get; set; } = string.Empty;
    [MaxLength(256), Column("operating_system")]  public string  OperatingSystem     { get; set; } = string.Empty;
    [MaxLength(512), Column("ou_path")]           public string  OuPath              { get; set; } = string.Empty;
    [MaxLength(1024),Column("distinguished_name")]public string  DistinguishedName   { get; set; } = string.Empty;
    [Column("is_enabled")]                         public bool    IsEnabled           { get; set; } = true;
    /// <summary>
    /// AgentId is nullable and separate from HasAgent below; nothing in this class keeps the two in
    /// step.
    /// </summary>
    [MaxLength(64),  Column("agent_id")]           public string? AgentId             { get; set; }
    [Column("last_logon")]                         public DateTimeOffset? LastLogon   { get; set; }
    [Column("created_in_ad")]                      public DateTimeOffset? CreatedInAd { get; set; }
    [MaxLength(16),  Column("source_type")]        public string  SourceType          { get; set; } = "AD";
    [Column("has_agent")]                          public bool    HasAgent             { get; set; }
    /// <summary>
    /// Both timestamps take the UTC time at construction, so a new row starts with equal first-seen
    /// and last-seen values unless either is set explicitly.
    /// </summary>
    [Column("first_discovered")]                   public DateTimeOffset FirstDiscovered { get; set; } = DateTimeOffset.UtcNow;
    [Column("last_seen_in_directory")]             public DateTimeOffset LastSeenInDirectory { get; set; } = DateTimeOffset.UtcNow;
}
