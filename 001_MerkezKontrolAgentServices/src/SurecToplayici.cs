/*
 * Samples running processes to rank them by CPU or by memory use. EnCokTuketenler reads each
 * process's total processor time twice, with a sleep in between, and turns the difference into a
 * share of all cores over that interval. It then merges processes that share a name and returns
 * the top entries. EnCokBellek ranks processes by their current working set without sleeping. Both
 * methods skip names in Haric, skip processes that throw while being read, dispose every Process
 * object, and return an empty list if the outer step fails.
 */
using System.Diagnostics;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// En çok CPU/bellek tüketen süreçleri anlık örnekleyerek çıkarır. CPU%, örnekleme aralığı
/// boyunca harcanan işlemci süresinden hesaplanır ve toplam / çekirdek sayısı olarak
/// normalize edilir (Görev Yöneticisi %'siyle uyumlu).
/// </summary>
public static class SurecToplayici
{
    /// <summary>
    /// Process names left out of both rankings, compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> Haric = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Memory Compression", "Registry", "MerkezKontrol.Agent"
    };

    /// <summary>En çok CPU tüketen ilk <paramref name="adet"/> süreç (0-100 normalize, çekirdek sayısına bölünmüş).</summary>
    public static List<SurecOzeti> EnCokTuketenler(int adet = 3, int orneklemeMs = 700)
    {
        try
        {
            // Keyed by process ID so the second pass can match the same process. Processes that
            // start between the two passes are skipped.
            var onceki = new Dictionary<int, (string Ad, TimeSpan Cpu, long Bellek)>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (Haric.Contains(p.ProcessName)) continue;
                    onceki[p.Id] = (p.ProcessName, p.TotalProcessorTime, p.WorkingSet64);
                }
                catch { /* erişilemez süreç — atla */ }
                finally { p.Dispose(); }
            }
            if (onceki.Count == 0) return new List<SurecOzeti>();

            // Blocks the calling thread for the whole sampling interval, which is 700 ms by
            // default.
            Thread.Sleep(orneklemeMs);
            var cekirdek = Math.Max(1, Environment.ProcessorCount);

            var hamlar = new List<SurecOzeti>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!onceki.TryGetValue(p.Id, out var o)) continue;
                    // For example, 1400 ms of CPU time over 700 ms on 4 cores gives 1400 / (700 ×
                    // 4) × 100 = 50. The divisor uses the requested interval, not the time
                    // actually measured.
                    var cpuSure = p.TotalProcessorTime - o.Cpu;
                    // 0-100 (>100 mümkün çok iş parçacıklı — kırpılır), çekirdekler arası toplam / çekirdek sayısı
                    double cpu = cpuSure.TotalMilliseconds / (orneklemeMs * (double)cekirdek) * 100.0;
                    // CPU is clamped to the 0–100 range and rounded to one decimal place. Memory
                    // is taken from the second snapshot, converted to MB and rounded to a whole
                    // number.
                    hamlar.Add(new SurecOzeti
                    {
                        Ad = o.Ad,
                        CpuYuzde = Math.Round(Math.Clamp(cpu, 0, 100), 1),
                        BellekMb = Math.Round(p.WorkingSet64 / 1024.0 / 1024, 0)
                    });
                }
                catch { }
                finally { p.Dispose(); }
            }

            // Groups sum values that were already rounded per process. The CPU total is capped at
            // 100 again, and equal CPU values are ordered by memory.
            return hamlar
                .GroupBy(x => x.Ad, StringComparer.OrdinalIgnoreCase)   // aynı isimli süreçleri topla
                .Select(g => new SurecOzeti
                {
                    Ad = g.Key,
                    CpuYuzde = Math.Round(Math.Min(g.Sum(x => x.CpuYuzde), 100), 1),
                    BellekMb = Math.Round(g.Sum(x => x.BellekMb), 0)
                })
                .OrderByDescending(x => x.CpuYuzde).ThenByDescending(x => x.BellekMb)
                .Take(adet).ToList();
        }
        catch { return new List<SurecOzeti>(); }
    }

    /// <summary>En çok bellek kullanan ilk <paramref name="adet"/> süreç (anlık çalışan set).</summary>
    public static List<SurecOzeti> EnCokBellek(int adet = 3)
    {
        try
        {
            var hamlar = new List<SurecOzeti>();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (Haric.Contains(p.ProcessName)) continue;
                    hamlar.Add(new SurecOzeti
                    {
                        Ad = p.ProcessName,
                        BellekMb = Math.Round(p.WorkingSet64 / 1024.0 / 1024, 0)
                    });
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Working sets of processes with the same name are added together before ranking, so a
            // browser with many processes counts as one entry.
            return hamlar
                .GroupBy(x => x.Ad, StringComparer.OrdinalIgnoreCase)   // aynı isimli süreçleri topla
                .Select(g => new SurecOzeti { Ad = g.Key, BellekMb = Math.Round(g.Sum(x => x.BellekMb), 0) })
                .OrderByDescending(x => x.BellekMb).Take(adet).ToList();
        }
        catch { return new List<SurecOzeti>(); }
    }
}
