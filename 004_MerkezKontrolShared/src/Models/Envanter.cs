namespace MerkezKontrol.Shared.Models;

/// <summary>Ajanın topladığı donanım/yazılım envanteri (ajan → sunucu, JSON olarak saklanır).</summary>
public sealed class HardwareInventory
{
    public string AgentId { get; set; } = "";
    public DateTimeOffset CollectedAt { get; set; }
    public List<CpuInfo> Processors { get; set; } = new();
    public MotherboardInfo? Motherboard { get; set; }
    public BiosInfo? Bios { get; set; }
    public List<RamModuleInfo> RamModules { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    public List<NetworkAdapterInfo> NetworkAdapters { get; set; } = new();
    public List<MonitorDeviceInfo> Monitors { get; set; } = new();
    public List<PrinterInfo>? Printers { get; set; } = new();
    public List<SorunluCihaz> SorunluCihazlar { get; set; } = new();
    public List<GpuInfo> GraphicsCards { get; set; } = new();
    public List<InstalledSoftwareInfo> InstalledSoftware { get; set; } = new();
    public List<UserSessionInfo> UserSessions { get; set; } = new();
    public List<UserProfileInfo> UserProfiles { get; set; } = new();
    public WindowsInfo? Windows { get; set; }
    public WinSatInfo? PerformanceScore { get; set; }
    public TpmInfo? Tpm { get; set; }
    public GuvenlikDurumu? Guvenlik { get; set; }
    public List<YazilimKullanimi>? YazilimKullanimlari { get; set; }
}

public sealed class CpuInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int Cores { get; set; }
    public int LogicalProcessors { get; set; }
    public uint MaxClockSpeedMhz { get; set; }
    public string SocketDesignation { get; set; } = "";
    public string Architecture { get; set; } = "";
}

public sealed class MotherboardInfo
{
    public string Manufacturer { get; set; } = "";
    public string Product { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class BiosInfo
{
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "";
    public string? SerialNumber { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
}

public sealed class RamModuleInfo
{
    public string Manufacturer { get; set; } = "";
    public long CapacityBytes { get; set; }
    public uint SpeedMhz { get; set; }
    public string MemoryType { get; set; } = "";
    public string FormFactor { get; set; } = "";
    public string DeviceLocator { get; set; } = "";
    public string SerialNumber { get; set; } = "";
}

public sealed class DiskInfo
{
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public long SizeBytes { get; set; }
    public string MediaType { get; set; } = "";
    public string InterfaceType { get; set; } = "";
    public List<PartitionInfo> Partitions { get; set; } = new();
}

public sealed class PartitionInfo
{
    public string DriveLetter { get; set; } = "";
    public string Label { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
}

public sealed class NetworkAdapterInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string DefaultGateway { get; set; } = "";
    public string DnsServers { get; set; } = "";
    public string DhcpServer { get; set; } = "";
    public long SpeedBps { get; set; }
    public string AdapterType { get; set; } = "";
    public bool IsEnabled { get; set; }
}

/// <summary>Envanterdeki fiziksel monitör (EDID).</summary>
public sealed class MonitorDeviceInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public int WidthPixels { get; set; }
    public int HeightPixels { get; set; }
}

/// <summary>Heartbeat'teki ekran (uzaktan bağlantıda ekran seçimi için).</summary>
public sealed class MonitorInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

public sealed class PrinterInfo
{
    public string Name { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsNetwork { get; set; }
    public bool IsShared { get; set; }
    public string ShareName { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>Aygıt Yöneticisi'nde hata kodu veren cihaz.</summary>
public sealed class SorunluCihaz
{
    public string Ad { get; set; } = "";
    public string Sinif { get; set; } = "";
    public string DonanimKimligi { get; set; } = "";
    public int HataKodu { get; set; }
    public string HataMetni { get; set; } = "";
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public uint AdapterRamMb { get; set; }
    public string VideoProcessor { get; set; } = "";
    public int HorizontalResolution { get; set; }
    public int VerticalResolution { get; set; }
}

public sealed class InstalledSoftwareInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string? InstallDate { get; set; } = "";
    public string? InstallLocation { get; set; } = "";
}

public sealed class UserSessionInfo
{
    public int SessionId { get; set; }
    public string Username { get; set; } = "";
    /// <summary>"Active", "Disconnected", "RDP", "Unlock", "Interactive".</summary>
    public string State { get; set; } = "";
    /// <summary>"yyyy-MM-dd HH:mm:ss".</summary>
    public string LogonTime { get; set; } = "";
}

public sealed class UserProfileInfo
{
    public string UserName { get; set; } = "";
    public string ProfilePath { get; set; } = "";
    public string Sid { get; set; } = "";
    public DateTimeOffset? LastUseTime { get; set; }
    public long SizeMB { get; set; }
    public bool IsLocalAdmin { get; set; }
}

public sealed class WindowsInfo
{
    public string Architecture { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string BuildNumber { get; set; } = "";
    public string ProductId { get; set; } = "";
    /// <summary>WMI tarih metni (yyyyMMddHHmmss...).</summary>
    public string LastBootUpTime { get; set; } = "";
    public string InstallDate { get; set; } = "";
    public string? ComputerManufacturer { get; set; } = "";
    public string ComputerModel { get; set; } = "";
    public string SystemType { get; set; } = "";
}

public sealed class WinSatInfo
{
    public double CpuScore { get; set; }
    public double MemoryScore { get; set; }
    public double GraphicsScore { get; set; }
    public double GamingGraphicsScore { get; set; }
    public double DiskScore { get; set; }
    public double BaseScore { get; set; }
    public string AssessmentState { get; set; } = "";
    public string LastAssessmentDate { get; set; } = "";
}

public sealed class TpmInfo
{
    public bool IsPresent { get; set; }
    public bool IsActivated { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsOwned { get; set; }
    public string? ManufacturerId { get; set; } = "";
    public string ManufacturerVersion { get; set; } = "";
    public string? SpecVersion { get; set; } = "";
    public string PhysicalPresenceVersionInfo { get; set; } = "";
}

/// <summary>Makinenin güvenlik özeti (antivirüs, BitLocker, güvenlik duvarı, disk sağlığı...). Bilinmeyen değer null.</summary>
public sealed class GuvenlikDurumu
{
    public List<AntivirusBilgisi> Antivirusler { get; set; } = new();
    public bool? AntivirusEtkin { get; set; }
    public DateTime? SonGuncellemeTarihi { get; set; }
    public bool? BitLockerAcik { get; set; }
    public bool? GuvenlikDuvariAcik { get; set; }
    public bool? YenidenBaslatmaBekliyor { get; set; }
    public bool? UacAcik { get; set; }
    public bool? UzakMasaustuAcik { get; set; }
    public bool? Smb1Acik { get; set; }
    public List<string> YerelYoneticiler { get; set; } = new();
    public List<string> ParolasizHesaplar { get; set; } = new();
    public List<DiskSagligi>? DiskSagliklari { get; set; } = new();
}

public sealed class AntivirusBilgisi
{
    public string? Ad { get; set; }
    public bool Etkin { get; set; }
    public bool Guncel { get; set; }
    public bool GuncellikBilinmiyor { get; set; }
}

public sealed class DiskSagligi
{
    public string? Model { get; set; }
    public string? SeriNo { get; set; }
    /// <summary>"OK"/"Healthy" sağlam; başka değer riskli.</summary>
    public string? Durum { get; set; }
    public int? SaglikYuzdesi { get; set; }
    public bool ArizaOngorusu { get; set; }
}

/// <summary>Bir programın (exe) en son kullanıldığı an — lisans kullanım raporu için.</summary>
public sealed class YazilimKullanimi
{
    public string Exe { get; set; } = "";
    public DateTime SonKullanim { get; set; }
}

public sealed class StartupItemInfo
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Location { get; set; } = "";
    public string User { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string RegistryPath { get; set; } = "";
}

public sealed class UsbDeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DeviceType { get; set; } = "";
    public string SerialNumber { get; set; } = "";
}
