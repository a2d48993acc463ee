/*
 * Plain mutable data holders for directory computers, domain settings, agent heartbeats, and the
 * dashboard's network map and switch port panels. One static class adds a connected check for
 * agent status. String properties start as empty strings and collections start empty, so a new
 * object never has null in those fields. Only the nullable timestamps, AgentId, Cevrimici,
 * SonTarama and TesisId can be null. Apart from these defaults, only AgentDurumu holds any logic.
 */
namespace MerkezKontrol.Shared.Models;

public sealed class AdComputer
{
    public string Name { get; set; } = string.Empty;
    public string DnsHostName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
    public string OrganizationalUnit { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public DateTimeOffset? LastLogon { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "AD" unless the producer sets another source, the same default DomainConfig.Type
    /// uses; AgentVersion, by contrast, starts empty.
    /// </summary>
    public string SourceType { get; set; } = "AD";
    public string AgentVersion { get; set; } = "";
    public bool HasAgent { get; set; }
    public string? AgentId { get; set; }
    public AgentInstallStatus AgentStatus { get; set; }
    public DateTimeOffset? AgentLastSeen { get; set; }
}

public sealed class DomainConfig
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "AD";
    public string LdapPath { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string IpRange { get; set; } = string.Empty;
    /// <summary>
    /// A new configuration counts as active until IsActive is set to false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset? LastSyncAt { get; set; }
    public int ComputerCount { get; set; }
}

public sealed class AgentHeartbeat
{
    public string AgentId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string DomainName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string ActiveUser { get; set; } = string.Empty;
    public double CpuUsage { get; set; }
    public double MemoryUsageMb { get; set; }
    public double TotalMemoryMb { get; set; }
    public long DiskFreeBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    /// <summary>
    /// Starts as Online, which AgentDurumu.Bagli treats as connected, so an unfilled heartbeat
    /// reads as a connected agent.
    /// </summary>
    public AgentStatus Status { get; set; } = AgentStatus.Online;
    /// <summary>
    /// Captured from the clock when the object is constructed, so a heartbeat that never assigns
    /// LastSeen carries its creation time rather than a default date.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
    public string AgentVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Starts at 1 while Monitors starts empty; nothing here keeps the count and the list in step.
    /// </summary>
    public int MonitorCount { get; set; } = 1;
    public List<MonitorInfo> Monitors { get; set; } = new();
    public string ComputerDescription { get; set; } = "";

    public string MachineKey { get; set; } = "";

    public string TesisKodu { get; set; } = "";
    public string TesisAdi { get; set; } = "";
    public string KunyeNo { get; set; } = "";
    public string PreviousMachineName { get; set; } = "";
    public List<UserSessionInfo> Sessions { get; set; } = new();
    /// <summary>
    /// Holds SurecOzeti entries; their order and how many are sent are up to the producer.
    /// </summary>
    public List<SurecOzeti> EnCokTuketenler { get; set; } = new();
    public bool KritikIzleme { get; set; }
    public DateTimeOffset? AcilisZamani { get; set; }
}

/// <summary>
/// Ajanın heartbeat'te gönderdiği en yoğun süreçlerden biri.
/// </summary>
public sealed class SurecOzeti
{
    public string Ad { get; set; } = string.Empty;
    /// <summary>
    /// No range is enforced on these values; any double is stored as given.
    /// </summary>
    public double CpuYuzde { get; set; }
    public double BellekMb { get; set; }
}

public static class AgentDurumu
{
    /// <summary>
    /// Every status except Offline counts as connected.
    /// </summary>
    public static bool Bagli(this AgentStatus durum) => durum != AgentStatus.Offline;
    /// <summary>
    /// A null status counts as not connected. Otherwise the call goes to the non-nullable overload,
    /// so null gives false, Offline gives false and Online gives true.
    /// </summary>
    public static bool Bagli(this AgentStatus? durum) => durum != null && durum.Value.Bagli();
}

// ── Dashboard ağ haritası ──────────────────────
public sealed class AgTopolojiDto
{
    public List<AgDugumDto> Dugumler { get; set; } = new();
    public List<AgKenarDto> Kenarlar { get; set; } = new();
    public List<string> Uyarilar { get; set; } = new();
    /// <summary>
    /// Both counts are plain totals set by whoever builds the topology; they are not derived from
    /// Dugumler or Kenarlar here.
    /// </summary>
    public int TaranmamisSwitch { get; set; }
    public int YerlestirilemeyenCihaz { get; set; }
    /// <summary>
    /// Both bounds stay null until set, for example when no scan time is known.
    /// </summary>
    public System.DateTimeOffset? EnEskiTarama { get; set; }
    public System.DateTimeOffset? EnYeniTarama { get; set; }
    public List<AgKaliteDto> Kalite { get; set; } = new();
    public List<AgElleDto> Elle { get; set; } = new();
    /// <summary>
    /// Uses the default string comparer, so keys are ordinal and case-sensitive: "A" and "a" are
    /// separate entries.
    /// </summary>
    public Dictionary<string, AgNoktaDto> GrupKonumlari { get; set; } = new();
}

/// <summary>
/// X and Y start at 0, so an unset point sits at the origin.
/// </summary>
public sealed class AgNoktaDto { public double X { get; set; } public double Y { get; set; } }

public sealed class AgKaliteDto
{
    public string DugumId { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Sorun { get; set; } = "";
    public string Cozum { get; set; } = "";
    public bool Onemli { get; set; }
}

public sealed class AgElleDto
{
    public int Id { get; set; }
    public string Tur { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public string AAd { get; set; } = "";
    public string BAd { get; set; } = "";
    public string APort { get; set; } = "";
    public string BPort { get; set; } = "";
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// Etkisiz starts false.
    /// </summary>
    public bool Etkisiz { get; set; }
    /// <summary>
    /// Not nullable, so an unset value is default(DateTimeOffset) rather than null, unlike the
    /// optional timestamps elsewhere.
    /// </summary>
    public System.DateTimeOffset Olusturma { get; set; }
    public string Olusturan { get; set; } = "";
}

/// <summary>Dashboard port paneli için bir switch'in portları.</summary>
public sealed class AgSwitchPanelDto
{
    public string DugumId { get; set; } = "";
    public string SwitchIp { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Model { get; set; } = "";
    public string Konum { get; set; } = "";
    public List<AgPortDto> Portlar { get; set; } = new();
    /// <summary>
    /// Nullable, so null stays distinct from false, and consumers have to handle all three states.
    /// </summary>
    public bool? Cevrimici { get; set; }
    public System.DateTimeOffset? SonTarama { get; set; }
    public int? TesisId { get; set; }
}

public sealed class AgPortDto
{
    public int No { get; set; }
    public int Sira { get; set; }
    public string Ad { get; set; } = "";
    public string Blok { get; set; } = "";
    public string Durum { get; set; } = "";
    public string Hiz { get; set; } = "";
    public bool Kapatilmis { get; set; }
    public int Vlan { get; set; }
    public string VlanAdi { get; set; } = "";
    public long Hata { get; set; }
    public bool Uplink { get; set; }
    public string KomsuAd { get; set; } = "";
    public string KomsuPort { get; set; } = "";
    public string KomsuDugum { get; set; } = "";
    /// <summary>
    /// Stored separately from Cihazlar; nothing here ties MacSayisi to the list's length.
    /// </summary>
    public int MacSayisi { get; set; }
    public List<AgPortCihazDto> Cihazlar { get; set; } = new();
}
