/*
 * Records one DHCP-related alert per row in dhcp_alerts, with the switch and port involved and
 * whether an SMS was sent.
 */
namespace MerkezKontrol.Server.Data.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("dhcp_alerts")]
public sealed class DhcpAlertEntity
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// 45 characters fits the longest textual IPv6 form, including one with an embedded IPv4 tail.
    /// </summary>
    [MaxLength(45),  Column("server_ip")]   public string ServerIp   { get; set; } = "";
    /// <summary>
    /// 17 characters fits a MAC address written as six two-digit hex pairs with separators, such as
    /// 00:1A:2B:3C:4D:5E.
    /// </summary>
    [MaxLength(17),  Column("mac_address")] public string MacAddress  { get; set; } = "";
    [MaxLength(128), Column("switch_name")] public string SwitchName  { get; set; } = "";
    [MaxLength(64),  Column("switch_port")] public string SwitchPort  { get; set; } = "";
    [MaxLength(500), Column("message")]     public string Message     { get; set; } = "";

    [Column("detected_at")] public DateTimeOffset DetectedAt { get; set; } = DateTimeOffset.UtcNow;
    [Column("sms_sent")]    public bool           SmsSent    { get; set; }
}
