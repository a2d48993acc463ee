/*
 * Builds a snapshot of a Windows machine's hardware, installed software, user sessions, profiles,
 * OS details, performance scores and TPM state, and returns it as one HardwareInventory object.
 * The data comes mostly from WMI queries. Registry keys, the .NET network and drive APIs, the
 * Security event log, WinSAT XML files and a cmd.exe directory listing serve as extra sources or
 * as fallbacks. Collect is the only public entry point: it calls one static collector per section
 * in a fixed order and stores each result on the inventory. A collector either returns its data,
 * possibly empty or default, or throws; Collect logs the failure and moves on, so no single
 * section can stop the others.
 */
using MerkezKontrol.Shared.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace MerkezKontrol.Agent.Services;

/// <summary>Donanım envanteri toplama (CPU/RAM/Disk/Network/Monitor/Printer/GPU).</summary>
public sealed class HardwareInventoryService
{
    /// <summary>
    /// Used only by Collect to log failed sections; the static collectors below never log and
    /// report trouble only by throwing or by returning empty data.
    /// </summary>
    private readonly ILogger<HardwareInventoryService> _logger;

    public HardwareInventoryService(ILogger<HardwareInventoryService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A new inventory is built on every call. CollectedAt is set before any query runs, so it
    /// marks when collection started, not when it finished. Each section has its own try block, so
    /// a collector that throws leaves its property at the value HardwareInventory gives it by
    /// default. The failure is logged as a warning naming that section.
    /// </summary>
    public HardwareInventory Collect()
    {
        var inv = new HardwareInventory { CollectedAt = DateTimeOffset.UtcNow };

        try { inv.Processors = GetProcessors(); }
        catch (Exception ex) { _logger.LogWarning(ex, "CPU bilgisi alınamadı"); }

        try { inv.Motherboard = GetMotherboard(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Anakart bilgisi alınamadı"); }

        try { inv.Bios = GetBios(); }
        catch (Exception ex) { _logger.LogWarning(ex, "BIOS bilgisi alınamadı"); }

        try { inv.RamModules = GetRamModules(); }
        catch (Exception ex) { _logger.LogWarning(ex, "RAM bilgisi alınamadı"); }

        try { inv.Disks = GetDisks(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Disk bilgisi alınamadı"); }

        try { inv.NetworkAdapters = GetNetworkAdapters(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Ağ adaptörü bilgisi alınamadı"); }

        // Monitors are the only section with a split catch: a ManagementException is dropped
        // without a log entry, while any other exception is logged like the other sections.
        try { inv.Monitors = GetMonitors(); }
        catch (ManagementException) { /* WMI monitor data may not be available on some systems */ }
        catch (Exception ex) { _logger.LogWarning(ex, "Monitör bilgisi alınamadı"); }

        try { inv.Printers = GetPrinters(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Yazıcı bilgisi alınamadı"); }

        // Sorunlu donanım — Aygıt Yöneticisi'nde ünlemli/hatalı cihazlar
        try { inv.SorunluCihazlar = SorunluCihazlariBul(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Sorunlu cihaz listesi alınamadı"); }

        try { inv.GraphicsCards = GetGpus(); }
        catch (Exception ex) { _logger.LogWarning(ex, "GPU bilgisi alınamadı"); }

        try { inv.InstalledSoftware = GetInstalledSoftware(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Yazılım bilgisi alınamadı"); }

        try { inv.UserSessions = GetUserSessions(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Oturum bilgisi alınamadı"); }

        try { inv.UserProfiles = GetUserProfiles(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Kullanıcı profilleri alınamadı"); }

        try { inv.Windows = GetWindowsInfo(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Windows bilgisi alınamadı"); }

        // WinSAT failures are dropped without logging. This includes a failed Win32_WinSAT query,
        // which throws out of GetWinSatScores before its XML fallback can run.
        try { inv.PerformanceScore = GetWinSatScores(); } catch { /* WinSAT veri depolama */ }

        try { inv.Tpm = GetTpmInfo(); }
        catch (Exception ex) { _logger.LogWarning(ex, "TPM bilgisi alınamadı"); }

        // Güvenlik durumu ve yazılım kullanımı
        try
        {
            // Software usage collection is nested inside the security try. If
            // GuvenlikDurumuToplayici.Topla throws, YazilimKullanimlari is never attempted and
            // only the security warning is logged.
            inv.Guvenlik = GuvenlikDurumuToplayici.Topla();
            try { inv.YazilimKullanimlari = YazilimKullanimToplayici.Topla(); }
            catch (Exception ex) { _logger.LogWarning(ex, "[ENVANTER] Yazilim kullanimi toplanamadi"); }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Güvenlik durumu alınamadı"); }

        // The object is returned even when every section failed, so callers always get an
        // inventory, possibly with gaps, and never an exception from here.
        return inv;
    }

    /// <summary>
    /// Adds one CpuInfo per Win32_Processor row, so a two-socket machine yields two entries. The
    /// Architecture code is mapped by the switch; any code other than 0, 5, 9 or 12 becomes
    /// "Unknown". The WMI block swallows every exception, so a failed query simply leaves the list
    /// empty and lets the registry fallback run.
    /// </summary>
    private static List<CpuInfo> GetProcessors()
    {
        var cpus = new List<CpuInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    cpus.Add(new CpuInfo
                    {
                        Name = mo["Name"]?.ToString()?.Trim() ?? "",
                        Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                        Cores = Convert.ToInt32(mo["NumberOfCores"] ?? 0),
                        LogicalProcessors = Convert.ToInt32(mo["NumberOfLogicalProcessors"] ?? 0),
                        MaxClockSpeedMhz = Convert.ToUInt32(mo["MaxClockSpeed"] ?? 0),
                        SocketDesignation = mo["SocketDesignation"]?.ToString() ?? "",
                        Architecture = (Convert.ToUInt16(mo["Architecture"] ?? 0)) switch
                        {
                            0 => "x86", 5 => "ARM", 9 => "x64", 12 => "ARM64", _ => "Unknown"
                        }
                    });
                }
            }
        }
        catch { }

        // WMI sonuç vermediyse registry'den okumayı dene (Windows 10/11 ARM64)
        if (cpus.Count == 0)
        {
            // The registry fallback reads only the CentralProcessor\0 key and so produces at most
            // one entry. Cores stays unset and LogicalProcessors comes from
            // Environment.ProcessorCount. Architecture here is the RuntimeInformation enum name,
            // such as "X64" or "Arm64", which is cased differently from the WMI mapping above.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (key is not null)
                {
                    cpus.Add(new CpuInfo
                    {
                        Name = key.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "",
                        Manufacturer = key.GetValue("VendorIdentifier")?.ToString() ?? "",
                        MaxClockSpeedMhz = Convert.ToUInt32(key.GetValue("~MHz") ?? 0),
                        LogicalProcessors = Environment.ProcessorCount,
                        Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
                    });
                }
            }
            catch { }
        }
        // An empty list comes back only when WMI returned no rows or failed, and the registry key
        // was also missing or unreadable.
        return cpus;
    }

    /// <summary>
    /// Uses the first Win32_BaseBoard row and ignores any others. The registry fallback has no
    /// serial number, and the last resort is an empty MotherboardInfo, so this method never returns
    /// null.
    /// </summary>
    private static MotherboardInfo GetMotherboard()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    // Returning inside the foreach ends the enumeration after one row, and the
                    // using statements still dispose the row, the result collection and the
                    // searcher.
                    return new MotherboardInfo
                    {
                        Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                        Product = mo["Product"]?.ToString() ?? "",
                        SerialNumber = mo["SerialNumber"]?.ToString() ?? "",
                        Version = mo["Version"]?.ToString() ?? ""
                    };
                }
            }
        }
        catch { }

        // WMI çalışmadıysa registry'den son bilgileri çöz (bazı ARM64 cihazlarda)
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            if (key is not null)
            {
                return new MotherboardInfo
                {
                    Manufacturer = key.GetValue("BaseBoardManufacturer")?.ToString() ?? "",
                    Product = key.GetValue("BaseBoardProduct")?.ToString() ?? "",
                    Version = key.GetValue("BaseBoardVersion")?.ToString() ?? ""
                };
            }
        }
        catch { }

        return new MotherboardInfo();
    }

    /// <summary>
    /// Follows the same WMI-then-registry pattern as GetMotherboard and reads the same BIOS
    /// registry key, but with different value names. The fallback has no serial number. ReleaseDate
    /// from WMI is kept as the raw CIM datetime string and is not parsed.
    /// </summary>
    private static BiosInfo GetBios()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    return new BiosInfo
                    {
                        Manufacturer = mo["Manufacturer"]?.ToString() ?? "",
                        Version = mo["SMBIOSBIOSVersion"]?.ToString() ?? "",
                        SerialNumber = mo["SerialNumber"]?.ToString() ?? "",
                        ReleaseDate = mo["ReleaseDate"]?.ToString() ?? ""
                    };
                }
            }
        }
        catch { }

        // WMI çalışmadıysa registry'den
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            if (key is not null)
            {
                return new BiosInfo
                {
                    Manufacturer = key.GetValue("BIOSVendor")?.ToString() ?? "",
                    Version = key.GetValue("BIOSVersion")?.ToString() ?? "",
                    ReleaseDate = key.GetValue("BIOSReleaseDate")?.ToString() ?? ""
                };
            }
        }
        catch { }

        return new BiosInfo();
    }

    /// <summary>
    /// Adds one RamModuleInfo per Win32_PhysicalMemory row. There is no outer try here: a failed
    /// query, or a Capacity value that cannot be converted, propagates to Collect and the whole RAM
    /// section is lost. The small try blocks guard only speed, memory type and form factor.
    /// </summary>
    private static List<RamModuleInfo> GetRamModules()
    {
        var modules = new List<RamModuleInfo>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                // Hız alanı: önce ConfiguredClockSpeed, sonra Speed (bazı sistemlerde Speed sıfır gelebilir)
                uint speedMhz = 0;
                try { speedMhz = Convert.ToUInt32(mo["ConfiguredClockSpeed"] ?? 0); } catch { }
                // Example: ConfiguredClockSpeed 0 and Speed 3200 give 3200. If both are missing
                // the result stays 0.
                if (speedMhz == 0) { try { speedMhz = Convert.ToUInt32(mo["Speed"] ?? 0); } catch { } }

                // Bellek tipi: SMBIOSMemoryType tipik; 24=DDR3, 26=DDR4, 34=DDR5
                uint memTypeCode = 0;
                // Besides the codes named in the comment above, the switch below also maps 20 to
                // DDR and 21 to DDR2. Every other code, including 0 when the property is missing
                // or unreadable, becomes "Unknown".
                try { memTypeCode = Convert.ToUInt32(mo["SMBIOSMemoryType"] ?? 0); } catch { }

                ushort formFactorCode = 0;
                // Only form factor codes 8 and 12 have names; every other value, including 0 from
                // a missing or unreadable property, is reported as "Other".
                try { formFactorCode = Convert.ToUInt16(mo["FormFactor"] ?? 0); } catch { }

                modules.Add(new RamModuleInfo
                {
                    Manufacturer = mo["Manufacturer"]?.ToString()?.Trim() ?? "",
                    CapacityBytes = Convert.ToInt64(mo["Capacity"] ?? 0),
                    SpeedMhz = speedMhz,
                    MemoryType = memTypeCode switch
                    {
                        20 => "DDR",
                        21 => "DDR2",
                        24 => "DDR3",
                        26 => "DDR4",
                        34 => "DDR5",
                        _ => "Unknown"
                    },
                    FormFactor = formFactorCode switch
                    {
                        8 => "DIMM",
                        12 => "SODIMM",
                        _ => "Other"
                    },
                    DeviceLocator = mo["DeviceLocator"]?.ToString() ?? "",
                    SerialNumber = mo["SerialNumber"]?.ToString()?.Trim() ?? ""
                });
            }
        }
        return modules;
    }

    /// <summary>
    /// Lists physical disks together with their mounted volumes by following two WMI associations:
    /// disk drive to partitions, then partition to logical disks. If the partition lookup fails,
    /// the disk is still added with an empty Partitions list. The outer Win32_DiskDrive query is
    /// not guarded, so its failure goes to Collect.
    /// </summary>
    private static List<DiskInfo> GetDisks()
    {
        var disks = new List<DiskInfo>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                var disk = new DiskInfo
                {
                    Model = mo["Model"]?.ToString()?.Trim() ?? "",
                    SerialNumber = mo["SerialNumber"]?.ToString()?.Trim() ?? "",
                    SizeBytes = Convert.ToInt64(mo["Size"] ?? 0),
                    MediaType = mo["MediaType"]?.ToString() ?? "",
                    InterfaceType = mo["InterfaceType"]?.ToString() ?? ""
                };

                var deviceId = mo["DeviceID"]?.ToString() ?? "";
                try
                {
                    // WQL string literals treat a backslash as an escape character, so every
                    // backslash in the DeviceID is doubled. For example, \\.\PHYSICALDRIVE0 is
                    // sent as \\\\.\\PHYSICALDRIVE0.
                    using var partSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{deviceId.Replace("\\", "\\\\")}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                    using var partLogs = partSearcher.Get();
                    foreach (ManagementObject part in partLogs)
                    {
                        using (part)
                        {
                            var partId = part["DeviceID"]?.ToString() ?? "";
                            using var logicalSearcher = new ManagementObjectSearcher(
                                $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partId}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
                            using var logicalLogs = logicalSearcher.Get();
                            foreach (ManagementObject lgal in logicalLogs)
                            {
                                using (lgal)
                                {
                                    // DriveLetter holds the logical disk's DeviceID, such as "C:",
                                    // with no trailing backslash; the DriveInfo fallback below
                                    // trims its names to the same form.
                                    disk.Partitions.Add(new PartitionInfo
                                    {
                                        DriveLetter = lgal["DeviceID"]?.ToString() ?? "",
                                        Label = lgal["VolumeName"]?.ToString() ?? "",
                                        FileSystem = lgal["FileSystem"]?.ToString() ?? "",
                                        TotalBytes = Convert.ToInt64(lgal["Size"] ?? 0),
                                        FreeBytes = Convert.ToInt64(lgal["FreeSpace"] ?? 0)
                                    });
                                }
                            }
                        }
                    }
                }
                catch { }
                disks.Add(disk);
            }
        }

        // WMI disk bulamadıysa DriveInfo ile dene (Windows 10/11 ARM64 health sorunu)
        if (disks.Count == 0)
        {
            // This fallback runs only when WMI produced no disks at all. Each ready fixed drive
            // becomes its own DiskInfo with model "Bilinmiyor" and a single partition, so one
            // physical disk with two volumes appears here as two disks. Serial number, media type
            // and interface type stay unset.
            try
            {
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    // drive.Name such as "C:\" is trimmed to "C:" so it can be compared with the
                    // letters already stored in Partitions.
                    var exists = disks.SelectMany(d => d.Partitions)
                        .Any(p => p.DriveLetter == drive.Name.TrimEnd('\\'));
                    if (!exists)
                    {
                        var phantomDisk = new DiskInfo
                        {
                            Model = "Bilinmiyor",
                            SizeBytes = drive.TotalSize,
                        };
                        phantomDisk.Partitions.Add(new PartitionInfo
                        {
                            DriveLetter = drive.Name.TrimEnd('\\'),
                            Label = drive.VolumeLabel,
                            FileSystem = drive.DriveFormat,
                            TotalBytes = drive.TotalSize,
                            FreeBytes = drive.TotalFreeSpace
                        });
                        disks.Add(phantomDisk);
                    }
                }
            }
            catch { }
        }
        return disks;
    }

    /// <summary>
    /// Uses .NET NetworkInterface instead of WMI and adds one entry per interface that passes the
    /// filters. Loopback and tunnel interfaces are skipped, and so is any interface that
    /// AgAdresi.SanalArayuzMu flags by its name and description.
    /// </summary>
    private static List<NetworkAdapterInfo> GetNetworkAdapters()
    {
        var adapters = new List<NetworkAdapterInfo>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;
            if (MerkezKontrol.Shared.AgAdresi.SanalArayuzMu(ni.Name, ni.Description)) continue; // VPN/WSL/Hyper-V: asla envantere
            var info = ni.GetIPProperties();
            // Only the first IPv4 unicast address is reported, so an IPv6-only adapter gets empty
            // IpAddress and SubnetMask. DefaultGateway and DhcpServer likewise take only their
            // first entry, whereas DnsServers joins every DNS address of any family with ", ".
            var ipv4 = info.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            adapters.Add(new NetworkAdapterInfo
            {
                Name = ni.Name,
                Description = ni.Description,
                MacAddress = ni.GetPhysicalAddress().ToString(),
                IpAddress = ipv4?.Address.ToString() ?? "",
                SubnetMask = ipv4?.IPv4Mask?.ToString() ?? "",
                DefaultGateway = info.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "",
                DnsServers = string.Join(", ", info.DnsAddresses.Select(a => a.ToString())),
                DhcpServer = info.DhcpServerAddresses.FirstOrDefault()?.ToString() ?? "",
                SpeedBps = ni.Speed,
                AdapterType = ni.NetworkInterfaceType.ToString(),
                IsEnabled = ni.OperationalStatus == OperationalStatus.Up
            });
        }
        return adapters;
    }

    /// <summary>
    /// Reads monitor identity strings from WmiMonitorID in the root\WMI namespace, then attaches
    /// resolutions from other WMI classes by position. The first query is not guarded, so its
    /// failure goes to Collect, where a ManagementException is dropped silently.
    /// </summary>
    private static List<MonitorDeviceInfo> GetMonitors()
    {
        var monitors = new List<MonitorDeviceInfo>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // yinelenen monitör kayıtlarını tekilleştir
        using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorID");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                var name = DecodeWmiCharArray(mo["UserFriendlyName"] as ushort[]);
                var manufacturer = DecodeWmiCharArray(mo["ManufacturerName"] as ushort[]);
                var serial = DecodeWmiCharArray(mo["SerialNumberID"] as ushort[]);
                var instanceName = mo["InstanceName"]?.ToString() ?? "";
                // Everything before the last '_' is kept, so "A\B_0" becomes "A\B", and a name
                // without '_' is used whole. With the serial number appended, two rows for the
                // same instance base and serial collapse into one, while two identical models with
                // different serials stay separate.
                var instanceBase = instanceName.Contains('_') ? instanceName[..instanceName.LastIndexOf('_')] : instanceName;
                var key = instanceBase + "|" + serial;
                if (!vistos.Add(key)) continue; // aynı monitörün yinelenen WMI kaydı

                monitors.Add(new MonitorDeviceInfo
                {
                    Name = name,
                    Manufacturer = manufacturer,
                    SerialNumber = serial,
                });
            }
        }

        // Monitör çözünürlüğünü Win32_DesktopMonitor veya VideoController'dan al
        try
        {
            // Resolutions are paired by order: row i of Win32_DesktopMonitor goes to monitors[i].
            // Extra rows are ignored, and monitors with no matching row keep width and height 0.
            // Rows are not matched to monitors by any identity.
            using var dm = new ManagementObjectSearcher("SELECT ScreenWidth, ScreenHeight FROM Win32_DesktopMonitor WHERE ScreenWidth > 0");
            using var dlogs = dm.Get();
            int idx = 0;
            foreach (ManagementObject mo in dlogs)
            {
                using (mo)
                {
                    if (idx < monitors.Count)
                    {
                        monitors[idx].WidthPixels = Convert.ToInt32(mo["ScreenWidth"] ?? 0);
                        monitors[idx].HeightPixels = Convert.ToInt32(mo["ScreenHeight"] ?? 0);
                    }
                    idx++;
                }
            }
        }
        catch { }

        // Desktop Monitor'dan gelmezse Win32_VideoController'dan
        if (monitors.Count > 0 && monitors[0].WidthPixels == 0)
        {
            // The video controller fallback runs only when the first monitor still has width 0. It
            // writes positions from index 0 onward, overwriting any entries the previous step had
            // filled.
            try
            {
                using var vc = new ManagementObjectSearcher("SELECT CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController WHERE CurrentHorizontalResolution > 0");
                using var vlogs = vc.Get();
                int idx = 0;
                foreach (ManagementObject mo in vlogs)
                {
                    using (mo)
                    {
                        if (idx < monitors.Count)
                        {
                            monitors[idx].WidthPixels = Convert.ToInt32(mo["CurrentHorizontalResolution"] ?? 0);
                            monitors[idx].HeightPixels = Convert.ToInt32(mo["CurrentVerticalResolution"] ?? 0);
                        }
                        idx++;
                    }
                }
            }
            catch { }
        }

        return monitors;
    }

    /// <summary>Aygıt Yöneticisi'nde hatalı (ünlemli) donanımları bulur — ConfigManagerErrorCode != 0.</summary>
    private static List<SorunluCihaz> SorunluCihazlariBul()
    {
        // Scans every Win32_PNPEntity row. A row whose error code cannot be converted is skipped,
        // just like a healthy one. The name falls back from Name to Caption to a fixed
        // placeholder, and the hardware ID is the first HardwareID entry, or DeviceID when that
        // array is missing or empty. The query is not guarded, so its failure goes to Collect.
        var liste = new List<SorunluCihaz>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PNPEntity");
        foreach (ManagementObject mo in searcher.Get())
        {
            int code;
            try { code = Convert.ToInt32(mo["ConfigManagerErrorCode"] ?? 0); } catch { continue; }
            if (code == 0) continue; // sağlıklı cihaz — atla
            var hwIds = mo["HardwareID"] as string[];
            liste.Add(new SorunluCihaz
            {
                Ad = mo["Name"]?.ToString() ?? mo["Caption"]?.ToString() ?? "(bilinmeyen cihaz)",
                Sinif = mo["PNPClass"]?.ToString() ?? "",
                DonanimKimligi = (hwIds != null && hwIds.Length > 0) ? hwIds[0] : (mo["DeviceID"]?.ToString() ?? ""),
                HataKodu = code,
                HataMetni = HataMetni(code),
            });
        }
        // Sorting happens before Take, so the cap keeps the 50 names that sort first rather than
        // the first 50 found. For example, 70 faulty devices give the 50 alphabetically earliest.
        return liste.OrderBy(x => x.Ad).Take(50).ToList(); // en fazla 50: yapı çok şişmesin
    }

    /// <summary>
    /// Turns a ConfigManagerErrorCode into Turkish text for the listed codes. Any other code gets a
    /// generic message that includes the number, for example 12 becomes "Aygıt Yöneticisi hata kodu
    /// 12".
    /// </summary>
    private static string HataMetni(int kod) => kod switch
    {
        1 => "Cihaz yapılandırılmamış (sürücü eksik olabilir)",
        10 => "Cihaz başlatılamıyor",
        18 => "Sürücü yeniden yüklenmeli",
        19 => "Kayıt defteri bilgisi bozuk",
        22 => "Cihaz devre dışı bırakılmış",
        24 => "Cihaz yok ya da düzgün takılı değil",
        28 => "Sürücü yüklü değil",
        31 => "Cihaz düzgün çalışmıyor (sürücü yüklenemedi)",
        37 => "Sürücü başlatılamadı",
        39 => "Sürücü bozuk ya da eksik",
        43 => "Windows cihazı durdurdu (donanım/sürücü hatası)",
        45 => "Cihaz şu an bağlı değil",
        _ => $"Aygıt Yöneticisi hata kodu {kod}"
    };

    /// <summary>
    /// Lists printers but drops virtual ones by a case-insensitive substring match on the name, so
    /// any printer whose name contains, for example, "Fax" or "Send to" is excluded. PrinterStatus
    /// values 1 to 7 are mapped; 0, a missing value or anything above 7 becomes "Unknown", the same
    /// text as code 2.
    /// </summary>
    private static List<PrinterInfo> GetPrinters()
    {
        var printers = new List<PrinterInfo>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                var name = mo["Name"]?.ToString() ?? "";
                if (name.Contains("Fax", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Send to", StringComparison.OrdinalIgnoreCase))
                    continue;

                printers.Add(new PrinterInfo
                {
                    Name = mo["Name"]?.ToString() ?? "",
                    DriverName = mo["DriverName"]?.ToString() ?? "",
                    PortName = mo["PortName"]?.ToString() ?? "",
                    IsDefault = Convert.ToBoolean(mo["Default"] ?? false),
                    IsNetwork = Convert.ToBoolean(mo["Network"] ?? false),
                    IsShared = Convert.ToBoolean(mo["Shared"] ?? false),
                    ShareName = mo["ShareName"]?.ToString() ?? "",
                    Status = (Convert.ToUInt16(mo["PrinterStatus"] ?? 0)) switch
                    {
                        1 => "Other", 2 => "Unknown", 3 => "Idle", 4 => "Printing",
                        5 => "Warmup", 6 => "Stopped", 7 => "Offline", _ => "Unknown"
                    }
                });
            }
        }
        return printers;
    }

    /// <summary>
    /// Adds one GpuInfo per Win32_VideoController row. Resolution is the controller's current mode,
    /// and video memory is worked out by GetGpuRamMb, which may fall back to the registry.
    /// </summary>
    private static List<GpuInfo> GetGpus()
    {
        var gpus = new List<GpuInfo>();
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                gpus.Add(new GpuInfo
                {
                    Name = mo["Name"]?.ToString() ?? "",
                    DriverVersion = mo["DriverVersion"]?.ToString() ?? "",
                    AdapterRamMb = GetGpuRamMb(mo),
                    VideoProcessor = mo["VideoProcessor"]?.ToString() ?? "",
                    HorizontalResolution = Convert.ToInt32(mo["CurrentHorizontalResolution"] ?? 0),
                    VerticalResolution = Convert.ToInt32(mo["CurrentVerticalResolution"] ?? 0)
                });
            }
        }
        return gpus;
    }

    /// <summary>
    /// Reads machine-wide uninstall entries from both the 64-bit and the WOW6432Node views under
    /// HKLM only; per-user entries under HKCU are not read. Subkeys with no DisplayName, or only
    /// whitespace, are skipped.
    /// </summary>
    private static List<InstalledSoftwareInfo> GetInstalledSoftware()
    {
        var software = new List<InstalledSoftwareInfo>();
        var regPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        foreach (var regPath in regPaths)
        {
            using var baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
            // A view that does not exist, such as WOW6432Node on a system without it, is skipped
            // rather than treated as an error.
            if (baseKey is null) continue;

            foreach (var subKeyName in baseKey.GetSubKeyNames())
            {
                try
                {
                    using var key = baseKey.OpenSubKey(subKeyName);
                    var name = key?.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // The duplicate check compares Name and Version with exact, case-sensitive
                    // equality. The same product registered in both views appears once, while "App
                    // 1.0" and "App 2.0" are both kept.
                    var entry = new InstalledSoftwareInfo
                    {
                        Name = name,
                        Version = key?.GetValue("DisplayVersion")?.ToString() ?? "",
                        Publisher = key?.GetValue("Publisher")?.ToString() ?? "",
                        InstallDate = key?.GetValue("InstallDate")?.ToString() ?? "",
                        InstallLocation = key?.GetValue("InstallLocation")?.ToString() ?? ""
                    };

                    // Aynı uygulama iki kez listede görünmesin
                    if (!software.Any(s => s.Name == entry.Name && s.Version == entry.Version))
                    {
                        software.Add(entry);
                    }
                }
                catch { /* tek kaydın okunmaması tüm toplamayı bozmasın */ }
            }
        }

        // The final list is sorted by name using the default culture-sensitive string comparison.
        return software.OrderBy(s => s.Name).ToList();
    }

    /// <summary>
    /// Merges two sources. First come active interactive (type 2) and remote (type 10) sessions
    /// from WMI, marked "Active". Then come recent logons from Security event 4624 within the last
    /// 30 days. The final query keeps, per user compared case-insensitively, one Active row plus up
    /// to five other rows ordered newest first by LogonTime. For example, a user with eight RDP
    /// events keeps the five newest. Active rows come first overall; the fixed "yyyy-MM-dd
    /// HH:mm:ss" text format makes descending string order match time order.
    /// </summary>
    private static List<UserSessionInfo> GetUserSessions()
    {
        var sessions = new List<UserSessionInfo>();

        // WMI ile etkin oturumları al
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_LogonSession WHERE LogonType = 2 OR LogonType = 10");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    var logonId = mo["LogonId"]?.ToString() ?? "";
                    try
                    {
                        // The LogonId is placed into an ASSOCIATORS query to find the account that
                        // owns the session. If this lookup fails for one session, the error is
                        // swallowed and the remaining sessions are still processed.
                        using var userSearcher = new ManagementObjectSearcher(
                            $"ASSOCIATORS OF {{Win32_LogonSession.LogonId='{logonId}'}} WHERE AssocClass=Win32_LoggedOnUser");
                        using var userLogs = userSearcher.Get();
                        foreach (ManagementObject user in userLogs)
                        {
                            using (user)
                            {
                                var uname = user["Name"]?.ToString() ?? "";
                                var domain = user["Domain"]?.ToString() ?? "";
                                if (string.IsNullOrEmpty(uname) || uname.EndsWith("$")) continue; // sistem

                                // StartTime is read from the session row (mo), not the user row.
                                // ParseWmiDateTime turns it into the same text format the event
                                // log entries use, so the two sources sort together.
                                var logonTime = mo["StartTime"]?.ToString() ?? "";
                                sessions.Add(new UserSessionInfo
                                {
                                    Username = string.IsNullOrEmpty(domain) ? uname : $"{domain}\\{uname}",
                                    State = "Active",
                                    LogonTime = ParseWmiDateTime(logonTime)
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Security Event Log'dan son oturum açanları al (non-system)
        try
        {
            // The set of lower-cased active names is taken before the event loop, so a user who
            // has an active WMI session gets no event log entries at all.
            var aktifler = sessions.Select(u => u.Username.ToLowerInvariant()).ToHashSet();
            var sinir = DateTime.Now.AddDays(-30);
            var sorgu = new System.Diagnostics.Eventing.Reader.EventLogQuery("Security",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System/EventID=4624]") { ReverseDirection = true };
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(sorgu);
            int sayac = 0;
            // Taramayı sınırla: 200 kayıt bulununca VEYA en çok 3000 olay
            int taranan = 0;
            // The loop ends at the end of the log, after 200 added entries (sayac counts only
            // records that were added), after 3000 records read, or at the first record older than
            // the cutoff.
            for (var record = reader.ReadEvent(); record != null && sayac < 200 && taranan < 3000; record = reader.ReadEvent())
            {
                using (record)
                {
                    taranan++;
                    if ((record.TimeCreated ?? DateTime.MinValue) < sinir) break; // 30 günden eskisi artık “son oturum” sayılmaz
                    string desc;
                    // FormatDescription renders the localized message text. A record that fails to
                    // render, or renders empty, is skipped.
                    try { desc = record.FormatDescription() ?? ""; }
                    catch { continue; }
                    if (string.IsNullOrEmpty(desc)) continue;
                    // The pattern accepts either the Turkish or the English label, and only one of
                    // its groups can succeed, hence the Groups[1]/Groups[2] choice below. For
                    // example, "Logon Type:  10" puts "10" in group 2.
                    var msgId = System.Text.RegularExpressions.Regex.Match(desc, @"Oturum Açma Türü:\s*(\d+)|Logon Type:\s*(\d+)");
                    if (!msgId.Success) continue;
                    var loginType = msgId.Groups[1].Success ? msgId.Groups[1].Value : msgId.Groups[2].Value;
                    // Oturum türlerini ayırt et: Type 2=Interactive, 10=RemoteInteractive(RDP), 7=Unlock
                    if (loginType != "2" && loginType != "10" && loginType != "7") continue;

                    // A single description can contain several account name and domain lines, and
                    // LastOrDefault takes the last of each. Match.Empty has Success false, so a
                    // description with no account line is skipped by the check that follows, and a
                    // missing domain line leaves the user name on its own.
                    var accountMatch = System.Text.RegularExpressions.Regex.Matches(desc, @"(?m)^\s*(?:Hesap Adı:\s*(.+)|Account Name:\s*(.+))").Cast<System.Text.RegularExpressions.Match>().LastOrDefault() ?? System.Text.RegularExpressions.Match.Empty;
                    var domainMatch = System.Text.RegularExpressions.Regex.Matches(desc, @"(?m)^\s*(?:Hesap Etki Alanı:\s*(.+)|Account Domain:\s*(.+))").Cast<System.Text.RegularExpressions.Match>().LastOrDefault() ?? System.Text.RegularExpressions.Match.Empty;
                    if (!accountMatch.Success) continue;
                    var username = (accountMatch.Groups[1].Success ? accountMatch.Groups[1].Value : accountMatch.Groups[2].Value).Trim();
                    var domainName = domainMatch.Success ? (domainMatch.Groups[1].Success ? domainMatch.Groups[1].Value : domainMatch.Groups[2].Value).Trim() : "";
                    // Machine accounts ending in "$", SYSTEM and the "-" placeholder are dropped.
                    if (string.IsNullOrEmpty(username) || username.EndsWith("$") || username.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || username.Equals("-")) continue;

                    var fullName = string.IsNullOrEmpty(domainName) ? username : $"{domainName}\\{username}";
                    if (aktifler.Contains(fullName.ToLowerInvariant())) continue; // zaten listede
                    var when = (record.TimeCreated ?? DateTime.MinValue).ToString("yyyy-MM-dd HH:mm:ss");
                    // This second check drops a repeat of the same user at the same second, for
                    // example two 4624 records with identical timestamps.
                    if (sessions.Any(u => u.Username.Equals(fullName, StringComparison.OrdinalIgnoreCase) && u.LogonTime == when)) continue;
                    sessions.Add(new UserSessionInfo
                    {
                        Username = fullName,
                        State = loginType == "10" ? "RDP" : (loginType == "7" ? "Unlock" : "Interactive"),
                        LogonTime = when
                    });
                    sayac++;
                }
            }
        }
        catch { /* WinPE/erişim kısıtı olursa boş kalır */ }

        // Kullanıcı başına bir aktif + en çok 5 son oturum; aktifler önce
        return sessions
            .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.Where(u => u.State == "Active").Take(1)
                .Concat(g.Where(u => u.State != "Active").OrderByDescending(u => u.LogonTime).Take(5)))
            .OrderByDescending(u => u.State == "Active")
            .ThenByDescending(u => u.LogonTime)
            .ToList();
    }

    /// <summary>
    /// Converts a CIM datetime, 14 digits followed by a fraction and a UTC offset, through
    /// ManagementDateTimeConverter, which yields local time. A string shorter than 14 characters,
    /// or one that fails to convert, is returned unchanged, so the caller always gets a string.
    /// </summary>
    private static string ParseWmiDateTime(string wmiDate)
    {
        if (string.IsNullOrEmpty(wmiDate) || wmiDate.Length < 14)
            return wmiDate;
        try
        {
            var dt = ManagementDateTimeConverter.ToDateTime(wmiDate);
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch { return wmiDate; }
    }

    /// <summary>
    /// Lists profiles from the ProfileList registry key. UserName is the last segment of
    /// ProfileImagePath, taken from the folder path without looking up the SID. A failure on one
    /// profile skips only that profile.
    /// </summary>
    private static List<UserProfileInfo> GetUserProfiles()
    {
        var profiles = new List<UserProfileInfo>();
        try
        {
            using var profileListKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (profileListKey is null) return profiles;

            foreach (var sid in profileListKey.GetSubKeyNames())
            {
                // For example, "S-1-5-18" has 8 characters and is skipped by this length rule.
                if (sid.Length < 20) continue; // kısa SID'ler (sistem hesapları) atlanır
                try
                {
                    using var key = profileListKey.OpenSubKey(sid);
                    if (key is null) continue;
                    var profilePath = key.GetValue("ProfileImagePath")?.ToString() ?? "";
                    if (string.IsNullOrEmpty(profilePath)) continue;

                    var userName = Path.GetFileName(profilePath);
                    DateTimeOffset? lastUse = null;

                    // Registry'den son kullanım süresi
                    var loadTimeHigh = key.GetValue("LocalProfileLoadTimeHigh");
                    var loadTimeLow = key.GetValue("LocalProfileLoadTimeLow");
                    // The registry returns these DWORDs as int, and casting through uint avoids
                    // sign extension. For example, high=1 and low=-1 give 0x1FFFFFFFF rather than
                    // a negative number. The result is a FILETIME tick count, which FromFileTime
                    // converts to local time.
                    if (loadTimeHigh is int high && loadTimeLow is int low)
                    {
                        var timestamp = ((long)(uint)high << 32) | (uint)low;
                        if (timestamp > 0)
                            lastUse = DateTimeOffset.FromFileTime(timestamp);
                    }

                    // Profil klasörü boyutu (MB)
                    long sizeMb = 0;
                    try
                    {
                        // Size is computed only for folders that exist. It can be slow, because
                        // each profile starts a cmd.exe listing or walks the whole tree.
                        if (Directory.Exists(profilePath))
                            sizeMb = GetDirectorySizeMb(profilePath);
                    }
                    catch { }

                    profiles.Add(new UserProfileInfo
                    {
                        UserName = userName,
                        ProfilePath = profilePath,
                        Sid = sid,
                        LastUseTime = lastUse,
                        SizeMB = sizeMb,
                        IsLocalAdmin = IsLocalAdmin(sid)
                    });
                }
                catch { }
            }
        }
        catch { }
        return profiles;
    }

    /// <summary>
    /// Starts from the runtime's OSArchitecture, then fills the object in independent steps: the
    /// Win32_OperatingSystem row, the Win32_ComputerSystem row, the CurrentVersion registry key,
    /// and finally the BIOS registry key. The registry steps mostly fill only fields still empty. A
    /// failed step leaves its fields as they were.
    /// </summary>
    private static WindowsInfo GetWindowsInfo()
    {
        var wi = new WindowsInfo
        {
            Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
        };

        // Win32_OperatingSystem'dan bilgi al
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    wi.ProductName   = mo["Caption"]?.ToString() ?? "";
                    wi.BuildNumber   = mo["BuildNumber"]?.ToString() ?? "";
                    // ProductId comes from Win32_OperatingSystem.SerialNumber, which is the OS
                    // product ID, not a hardware serial number.
                    wi.ProductId     = mo["SerialNumber"]?.ToString() ?? "";
                    // LastBootUpTime and InstallDate are kept as raw CIM datetime strings, unlike
                    // session times, which go through ParseWmiDateTime.
                    wi.LastBootUpTime = mo["LastBootUpTime"]?.ToString() ?? "";
                    wi.InstallDate   = mo["InstallDate"]?.ToString() ?? "";
                }
            }
        }
        catch { }

        // ComputerSystem'den model bilgisi
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    wi.ComputerManufacturer = mo["Manufacturer"]?.ToString() ?? "";
                    wi.ComputerModel        = mo["Model"]?.ToString() ?? "";
                    wi.SystemType           = mo["SystemType"]?.ToString() ?? "";
                }
            }
        }
        catch { }

        // Registry'den Windows sürüm bilgisi
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
            {
                // DisplayVersion is always taken from the registry; there is no WMI source for it
                // here, and it becomes an empty string when the value is absent.
                wi.DisplayVersion = key.GetValue("DisplayVersion")?.ToString() ?? "";
                if (string.IsNullOrEmpty(wi.ProductName))
                    wi.ProductName = key.GetValue("ProductName")?.ToString() ?? "";
                if (string.IsNullOrEmpty(wi.BuildNumber))
                    wi.BuildNumber = key.GetValue("CurrentBuildNumber")?.ToString() ?? "";
                if (string.IsNullOrEmpty(wi.ProductId))
                    wi.ProductId   = key.GetValue("ProductId")?.ToString() ?? "";
            }
        }
        catch { }

        // Fallback: BIOS'tan bilgi al (ARM64 cihazlarında)
        if (string.IsNullOrEmpty(wi.ComputerManufacturer))
        {
            // The BIOS fallback runs only when ComputerManufacturer is still empty, and it then
            // overwrites ComputerModel as well, even if WMI had already set it.
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                if (key is not null)
                {
                    wi.ComputerManufacturer = key.GetValue("SystemManufacturer")?.ToString() ?? "";
                    wi.ComputerModel        = key.GetValue("SystemProductName")?.ToString() ?? "";
                }
            }
            catch { }
        }

        return wi;
    }

    /// <summary>
    /// Uses the first Win32_WinSAT row. With no rows it reads the newest formal assessment XML
    /// file, and it returns null when neither source gives scores. The WMI query is not guarded, so
    /// a query failure throws to Collect and the XML path is never reached.
    /// </summary>
    private static WinSatInfo? GetWinSatScores()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT * FROM Win32_WinSAT");
        using var logs = searcher.Get();
        foreach (ManagementObject mo in logs)
        {
            using (mo)
            {
                var cpu     = Convert.ToDouble(mo["CPUScore"] ?? 0);
                var mem     = Convert.ToDouble(mo["MemoryScore"] ?? 0);
                var gfx     = Convert.ToDouble(mo["GraphicsScore"] ?? 0);
                var d3d     = Convert.ToDouble(mo["D3DScore"] ?? 0);
                var disk    = Convert.ToDouble(mo["DiskScore"] ?? 0);
                var state   = Convert.ToUInt32(mo["WinSATAssessmentState"] ?? 0);

                // A row is treated as not yet assessed when both CPU and memory scores are 0 or
                // below. Only the state is reported then, and an unmatched state code reads
                // "NotRun" here but "Unknown" in the full result below.
                if (cpu <= 0 && mem <= 0)
                {
                    // WMI skorları henüz hesaplanmamış, yalnızca durumu bildir
                    return new WinSatInfo
                    {
                        AssessmentState = state switch
                        {
                            1 => "Valid", 2 => "IncoherentWithHardware",
                            3 => "NoAssessmentAvailable", 4 => "Invalid", _ => "NotRun"
                        }
                    };
                }

                // BaseScore is the lowest positive sub-score. For example, 7.2, 7.5, 6.1, 0 and
                // 8.1 give 6.1. DefaultIfEmpty makes it 0 when every score is 0, so Min does not
                // throw on an empty sequence.
                return new WinSatInfo
                {
                    CpuScore = cpu,
                    MemoryScore = mem,
                    GraphicsScore = gfx,
                    GamingGraphicsScore = d3d,
                    DiskScore = disk,
                    BaseScore = new[] { cpu, mem, gfx, d3d, disk }.Where(s => s > 0).DefaultIfEmpty(0).Min(),
                    AssessmentState = state switch
                    {
                        1 => "Valid", 2 => "IncoherentWithHardware",
                        3 => "NoAssessmentAvailable", 4 => "Invalid", _ => "Unknown"
                    }
                };
            }
        }

        // WMI boşsa direkt dosyalardan oku
        try
        {
            var winsatDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Performance", "WinSAT", "DataStore");
            if (Directory.Exists(winsatDir))
            {
                // The latest file is chosen by descending path string, meaning the name that sorts
                // last, not the newest write time. LastAssessmentDate, however, is that file's
                // last write time.
                var formalFiles = Directory.GetFiles(winsatDir, "*Formal.Assessment*.xml");
                var latest = formalFiles.OrderByDescending(f => f).FirstOrDefault();
                if (latest is not null)
                {
                    var doc = System.Xml.Linq.XDocument.Load(latest);
                    var root = doc.Root;
                    // The default namespace is read from the root element so the element lookups
                    // below work whether or not the XML declares one.
                    var ns = root?.GetDefaultNamespace() ?? System.Xml.Linq.XNamespace.None;
                    var scores = doc.Descendants(ns + "WinSPR").FirstOrDefault();
                    // Commas are turned into dots before an invariant-culture parse, so "7,9" and
                    // "7.9" both give 7.9. A missing element or unparsable text gives 0.
                    double Parse(string name) => double.TryParse(scores?.Element(ns + name)?.Value?.Replace(",", "."),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

                    if (scores is not null)
                    {
                        // The XML path always reports AssessmentState "Valid", whatever the file
                        // contains.
                        return new WinSatInfo
                        {
                            CpuScore = Parse("CpuScore"),
                            MemoryScore = Parse("MemoryScore"),
                            GraphicsScore = Parse("GraphicsScore"),
                            GamingGraphicsScore = Parse("GamingScore"),
                            DiskScore = Parse("DiskScore"),
                            LastAssessmentDate = File.GetLastWriteTime(latest).ToString("yyyy-MM-dd HH:mm"),
                            BaseScore = new[] { Parse("CpuScore"), Parse("MemoryScore"), Parse("GraphicsScore"), Parse("GamingScore"), Parse("DiskScore") }
                                .Where(s => s > 0).DefaultIfEmpty(0).Min(),
                            AssessmentState = "Valid"
                        };
                    }
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Converts AdapterRAM from bytes to MiB by integer division, so 4294967296 becomes 4096. A
    /// value of 0 or a missing value moves on to the registry search.
    /// </summary>
    private static uint GetGpuRamMb(ManagementBaseObject obj)
    {
        var ramBytes = Convert.ToInt64(obj["AdapterRAM"] ?? 0);
        if (ramBytes > 0) return (uint)(ramBytes / 1048576);

        // Win32_VideoController'da AdapterRAM 0 geliyorsa registry'den oku
        try
        {
            var pnpDeviceId = obj["PNPDeviceID"]?.ToString();
            if (!string.IsNullOrEmpty(pnpDeviceId))
            {
                // Opens the class key named by that GUID under ControlSet001, not
                // CurrentControlSet. The PNPDeviceID only decides whether the search runs and is
                // not compared with the subkeys. The first subkey that has a MatchingDeviceId and
                // a positive memory size supplies the value.
                using var instanceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                if (instanceKey is not null)
                {
                    foreach (var subKeyName in instanceKey.GetSubKeyNames())
                    {
                        using var subKey = instanceKey.OpenSubKey(subKeyName);
                        if (subKey?.GetValue("MatchingDeviceId") is not null)
                        {
                            // The size may be stored as a QWORD, which arrives as long, or as
                            // binary data, whose first 8 bytes BitConverter reads as an Int64.
                            // Either way it is converted to MiB by the same division as above.
                            var memoryValue = subKey.GetValue("HardwareInformation.qwMemorySize");
                            if (memoryValue is long lv && lv > 0) return (uint)(lv / 1048576);
                            if (memoryValue is byte[] bv && bv.Length >= 8)
                            {
                                var value = BitConverter.ToInt64(bv, 0);
                                if (value > 0) return (uint)(value / 1048576);
                            }
                        }
                    }
                }
            }
        }
        catch { }

        return 0;
    }

    /// <summary>
    /// Reads the TPM from its own WMI namespace, using the first row only. IsPresent becomes true
    /// only when a row is returned. Any failure leaves the TpmInfo as newly constructed, apart from
    /// fields already set before the error.
    /// </summary>
    private static TpmInfo GetTpmInfo()
    {
        var tpm = new TpmInfo();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMv2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm");
            using var logs = searcher.Get();
            foreach (ManagementObject mo in logs)
            {
                using (mo)
                {
                    tpm.IsPresent = true;
                    // The *_InitialValue properties are read directly; no Win32_Tpm methods are
                    // called.
                    tpm.IsActivated = Convert.ToBoolean(mo["IsActivated_InitialValue"] ?? false);
                    tpm.IsEnabled = Convert.ToBoolean(mo["IsEnabled_InitialValue"] ?? false);
                    tpm.IsOwned = Convert.ToBoolean(mo["IsOwned_InitialValue"] ?? false);
                    tpm.ManufacturerId = mo["ManufacturerId"]?.ToString() ?? "";
                    tpm.ManufacturerVersion = mo["ManufacturerVersion"]?.ToString() ?? "";
                    tpm.SpecVersion = mo["SpecVersion"]?.ToString() ?? "";
                    tpm.PhysicalPresenceVersionInfo = mo["PhysicalPresenceVersionInfo"]?.ToString() ?? "";
                    break;
                }
            }
        }
        catch { }
        return tpm;
    }

    /// <summary>
    /// Monitor strings arrive as arrays of character codes padded with zeros. Reading stops at the
    /// first 0 and the result is trimmed, so {77,79,78,0,0} gives "MON". A null array gives an
    /// empty string.
    /// </summary>
    private static string DecodeWmiCharArray(ushort[]? arr)
    {
        if (arr is null) return "";
        var chars = arr.TakeWhile(c => c != 0).Select(c => (char)c).ToArray();
        return new string(chars).Trim();
    }

    /// <summary>
    /// Checks whether a SID is a direct member of this machine's local Administrators group. It
    /// resolves the group's localized name, lists the group's members through Win32_GroupUser, and
    /// compares each member name with the SID's translated account name. Only the name is compared,
    /// not the member's domain. Any exception, such as an invalid SID string, gives false.
    /// </summary>
    private static bool IsLocalAdmin(string sid)
    {
        try
        {
            var ntSid = new System.Security.Principal.SecurityIdentifier(sid);
            var adminSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            // Translate returns a qualified name such as "BUILTIN\Administrators", and only the
            // part after the last backslash is kept for the query.
            var adminGroupName = adminSid.Translate(typeof(System.Security.Principal.NTAccount)).Value.Split('\\').Last();
            using var groupSearcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='{Environment.MachineName}',Name='{adminGroupName}'\"");
            using var groupLogs = groupSearcher.Get();
            foreach (ManagementObject mo in groupLogs)
            {
                using (mo)
                {
                    var partComponent = mo["PartComponent"]?.ToString() ?? "";
                    if (partComponent.Contains("Name=\"", StringComparison.OrdinalIgnoreCase))
                    {
                        // The 6 skips the length of Name=". LastIndexOf is used because the path
                        // also contains an earlier Domain="..." part. For example,
                        // ...Domain="PC",Name="user1" yields "user1".
                        var startIdx = partComponent.LastIndexOf("Name=\"", StringComparison.OrdinalIgnoreCase) + 6;
                        var endIdx = partComponent.IndexOf('"', startIdx);
                        if (endIdx > startIdx)
                        {
                            var name = partComponent[startIdx..endIdx];
                            try
                            {
                                var account = ntSid.Translate(typeof(System.Security.Principal.NTAccount));
                                // A match on either the "\name" suffix or the bare name counts.
                                // Accounts with the same name in different domains are therefore
                                // treated as the same member.
                                if (account.Value.EndsWith($"\\{name}", StringComparison.OrdinalIgnoreCase) ||
                                    account.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                            catch { }
                        }
                    }
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns the folder size in whole MiB, rounded down. It tries the summary of a cmd.exe "dir
    /// /s" listing first and falls back to enumerating files. It returns 0 when both fail.
    /// </summary>
    private static long GetDirectorySizeMb(string path)
    {
        try
        {
            // Komut satırını bozabilecek karakter içeren yollar yalnızca dosya taramasıyla hesaplanır
            if (path.IndexOfAny(new[] { '"', '%' }) < 0)
            {
                // Hızlı boyut hesaplama — external `dir /s` komutu ile
                var psi = new ProcessStartInfo("cmd.exe", $"/c dir /s /a \"{path}\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc is null) return 0;
                // The output is read to the end before WaitForExit, which drains the pipe so the
                // child process cannot stall on a full buffer. By the time the 30-second wait
                // runs, the stream has already closed.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(30000);

                // "Dosya ... 12.345.678 bayt" veya "File(s) 123,456,789 bytes" ile biten son satırdan boyutu al
                var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Lines are scanned from the end, taking the last numeric token on the first line
                // that contains "Dosya" or "File". Example: "123 File(s) 123,456,789 bytes" skips
                // "bytes", parses 123456789, and returns 117.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    var line = lines[i].Trim();
                    if (line.Contains("Dosya") || line.Contains("File"))
                    {
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int j = parts.Length - 1; j >= 0; j--)
                        {
                            // Removing both '.' and ',' accepts either digit grouping, so
                            // "12.345.678" and "123,456,789" both parse. Only a positive value
                            // ends the search.
                            var cleaned = parts[j].Replace(".", "").Replace(",", "");
                            if (long.TryParse(cleaned, out var val) && val > 0)
                                return val / (1024 * 1024);
                        }
                    }
                }
            }
        }
        catch { }

        // Fallback: GetFiles ile hesaplama (yavaş ama çalışır)
        try
        {
            var dirInfo = new DirectoryInfo(path);
            // IgnoreInaccessible skips folders and files that cannot be read instead of throwing.
            // The byte total of what remains is divided by 1048576 and rounded down.
            var files = dirInfo.EnumerateFiles("*", new System.IO.EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true
            });
            return files.Sum(f => f.Length) / (1024 * 1024);
        }
        catch { return 0; }
    }
}
