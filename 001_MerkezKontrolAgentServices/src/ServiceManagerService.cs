/*
 * Lists Windows services and starts, stops or restarts one of them, returning results as values or
 * strings instead of throwing. GetServices first builds a start-mode table from WMI, or from the
 * registry's Services key if the WMI query throws. It then joins that table by service name onto
 * ServiceController's live data and sorts the result by display name. Each control method first
 * runs its input through NormalizeServiceName, so callers may pass an .exe name, a display name or
 * a fragment. Each then waits up to 30 seconds for the target state and returns "OK", or a "Hata:"
 * text built by HataCevirici.Turkce.
 */
using System.ServiceProcess;
using Microsoft.Win32;
using System.Net.Http.Json;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

public sealed class ServiceManagerService
{
    /// <summary>
    /// Never throws. A failure on one service drops only that entry, and a failure while listing
    /// services returns whatever was collected so far, possibly an empty list, still sorted.
    /// </summary>
    public List<ServiceInfoDto> GetServices()
    {
        var result = new List<ServiceInfoDto>();
        try
        {
            // StartType'i WMI'dan al (ServiceControllerın StartType property'si bazı servislerde yanlış okuyor)
            var startTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The dictionary's case-insensitive keys let WMI or registry names match
            // ServiceController.ServiceName whatever the casing. The registry is read only when
            // the WMI query itself throws, so a service WMI simply omits later defaults to
            // "Unknown".
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name, StartMode FROM Win32_Service");
                using var collection = searcher.Get();
                foreach (System.Management.ManagementObject service in collection)
                {
                    // Each ManagementObject is disposed as soon as its two properties are read.
                    using (service)
                    {
                        var name = service["Name"]?.ToString();
                        var startMode = service["StartMode"]?.ToString();
                        // A null StartMode is stored as "Unknown", and a repeated name overwrites
                        // the earlier entry.
                        if (!string.IsNullOrEmpty(name))
                            startTypes[name] = startMode ?? "Unknown";
                    }
                }
            }
            catch
            {
                // Fallback: Registry'den
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using var subKey = key.OpenSubKey(subKeyName);
                                var start = subKey?.GetValue("Start");
                                // Registry Start values 0 to 4 map to the same words WMI uses,
                                // e.g. Start = 3 gives "Manual". A missing or non-integer value
                                // leaves the service out, and a subkey that fails to open is
                                // skipped without stopping the loop.
                                if (start is int startVal)
                                    startTypes[subKeyName] = startVal switch
                                    {
                                        0 => "Boot", 1 => "System", 2 => "Auto", 3 => "Manual", 4 => "Disabled", _ => "Unknown"
                                    };
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // The table supplies only StartType. Name, status and stop/pause ability come from
            // ServiceController, and a service absent from the table gets "Unknown".
            var services = ServiceController.GetServices();
            foreach (var svc in services)
            {
                // An exception while reading one service's properties skips just that service.
                try
                {
                    result.Add(new ServiceInfoDto
                    {
                        Name = svc.ServiceName,
                        DisplayName = svc.DisplayName,
                        Status = svc.Status.ToString(),
                        StartType = startTypes.GetValueOrDefault(svc.ServiceName, "Unknown"),
                        CanStop = svc.CanStop,
                        CanPause = svc.CanPauseAndContinue
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return result.OrderBy(s => s.DisplayName).ToList();
    }

    /// <summary>
    /// ".exe" is stripped before trimming, then the name is accepted if its Status can be read.
    /// Otherwise every service is scanned, and if nothing matches, the cleaned name is returned
    /// unchanged so the caller's ServiceController reports its own error.
    /// </summary>
    private static string NormalizeServiceName(string name)
    {
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        name = name.Trim();

        try
        {
            using var sc = new ServiceController(name);
            // Reading Status forces a lookup of the service, and if it throws the name is treated
            // as not found.
            _ = sc.Status;
            return name;
        }
        catch { }

        try
        {
            // An empty name would match every service through Contains, so it is returned before
            // the scan.
            if (name.Length == 0)
                return name;
            foreach (var sc in ServiceController.GetServices())
            {
                try
                {
                    // Checks run per service in enumeration order, so a substring hit on an
                    // earlier service wins over an exact display-name match on a later one. For
                    // example, "Print" returns the first service whose name or display name
                    // contains it.
                    if (sc.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return sc.ServiceName;
                    if (sc.ServiceName.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                        sc.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase))
                        return sc.ServiceName;
                }
                finally { sc.Dispose(); }
            }
        }
        catch { }

        return name;
    }

    public string StartService(string serviceName)
    {
        try
        {
            serviceName = NormalizeServiceName(serviceName);
            using var sc = new ServiceController(serviceName);
            // Only a Stopped service is started. Any other state, including StartPending or
            // Paused, is reported back unchanged.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
                // If the 30 seconds run out, WaitForStatus throws and the catch returns an error
                // string, even though the start request was already sent.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                return "OK";
            }
            return $"Servis zaten çalışıyor: {sc.Status}";
        }
        catch (Exception ex)
        {
            return $"Hata: {HataCevirici.Turkce(ex)}";
        }
    }

    public string StopService(string serviceName)
    {
        try
        {
            serviceName = NormalizeServiceName(serviceName);
            using var sc = new ServiceController(serviceName);
            // The reply tells apart a stoppable service that is not running from one that refuses
            // stop requests.
            if (sc.Status == ServiceControllerStatus.Running && sc.CanStop)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                return "OK";
            }
            return sc.CanStop ? $"Servis çalışmıyor: {sc.Status}" : "Servis durdurulamaz";
        }
        catch (Exception ex)
        {
            return $"Hata: {HataCevirici.Turkce(ex)}";
        }
    }

    public string RestartService(string serviceName)
    {
        try
        {
            serviceName = NormalizeServiceName(serviceName);
            using var sc = new ServiceController(serviceName);
            // The stop step is skipped unless the service is Running and stoppable, but Start is
            // still called. A stopped service is therefore just started, and a running one that
            // refuses stop makes Start throw, ending in the error string.
            if (sc.Status == ServiceControllerStatus.Running && sc.CanStop)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return "OK";
        }
        catch (Exception ex)
        {
            return $"Hata: {HataCevirici.Turkce(ex)}";
        }
    }
}

/// <summary>
/// Flat view of one service as built by GetServices. Status holds the ServiceControllerStatus name,
/// and StartType holds the WMI StartMode or the registry-derived word.
/// </summary>
public sealed class ServiceInfoDto
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StartType { get; set; } = "";
    public bool CanStop { get; set; }
    public bool CanPause { get; set; }
}
