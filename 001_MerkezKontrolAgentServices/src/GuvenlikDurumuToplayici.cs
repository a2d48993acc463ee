using System.Management;
using Microsoft.Win32;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>Envanterin güvenlik özeti: antivirüs, disk sağlığı, BitLocker, güvenlik duvarı, UAC, RDP, SMB1, bekleyen yeniden başlatma, yerel yöneticiler.</summary>
public static class GuvenlikDurumuToplayici
{
    public static GuvenlikDurumu Topla()
    {
        var g = new GuvenlikDurumu();
        foreach (var mo in Sorgu(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
        {
            // productState: 0x1000 biti etkin, 0x10 biti imzalar güncel değil.
            var durum = Convert.ToInt32(mo["productState"] ?? 0);
            g.Antivirusler.Add(new AntivirusBilgisi { Ad = mo["displayName"]?.ToString(), Etkin = (durum & 0x1000) != 0, Guncel = (durum & 0x10) == 0 });
        }
        if (g.Antivirusler.Count > 0) g.AntivirusEtkin = g.Antivirusler.Any(a => a.Etkin);
        foreach (var mo in Sorgu(@"root\Microsoft\Windows\Defender", "SELECT AntivirusSignatureLastUpdated FROM MSFT_MpComputerStatus"))
            if (mo["AntivirusSignatureLastUpdated"] is string t) g.SonGuncellemeTarihi = ManagementDateTimeConverter.ToDateTime(t);

        g.DiskSagliklari = Sorgu(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, SerialNumber, HealthStatus FROM MSFT_PhysicalDisk")
            .Select(mo =>
            {
                var saglik = Convert.ToInt32(mo["HealthStatus"] ?? 0); // 0 sağlıklı, 1 uyarı, 2 sağlıksız
                return new DiskSagligi
                {
                    Model = mo["FriendlyName"]?.ToString(),
                    SeriNo = mo["SerialNumber"]?.ToString()?.Trim(),
                    Durum = saglik switch { 0 => "Sağlıklı", 1 => "Uyarı", 2 => "Sağlıksız", _ => "Bilinmiyor" },
                    ArizaOngorusu = saglik == 2
                };
            }).ToList();

        foreach (var mo in Sorgu(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"))
            if (string.Equals(mo["DriveLetter"]?.ToString(), Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                g.BitLockerAcik = Convert.ToInt32(mo["ProtectionStatus"] ?? 0) == 1;

        g.GuvenlikDuvariAcik = Deger(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall") is int fw ? fw == 1 : null;
        g.UacAcik = Deger(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") is int uac ? uac == 1 : null;
        g.UzakMasaustuAcik = Deger(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") is int rdp ? rdp == 0 : null;
        g.Smb1Acik = Deger(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1") is int smb ? smb == 1 : null;
        g.YenidenBaslatmaBekliyor = AnahtarVar(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
            || AnahtarVar(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");

        var yoneticiGrubu = Sorgu(@"root\cimv2", "SELECT Name FROM Win32_Group WHERE LocalAccount=True AND SID='S-1-5-32-544'").Select(m => m["Name"]?.ToString()).FirstOrDefault();
        if (yoneticiGrubu is not null)
            g.YerelYoneticiler = Sorgu(@"root\cimv2", $"SELECT PartComponent FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='{Environment.MachineName}',Name='{yoneticiGrubu}'\"")
                .Select(m => m["PartComponent"]?.ToString() ?? "")
                .Select(p => { var d = Arasi(p, "Domain=\"", "\""); var n = Arasi(p, "Name=\"", "\""); return d.Length > 0 ? d + "\\" + n : n; })
                .Where(s => s.Length > 0).ToList();
        g.ParolasizHesaplar = Sorgu(@"root\cimv2", "SELECT Name FROM Win32_UserAccount WHERE LocalAccount=True AND Disabled=False AND PasswordRequired=False")
            .Select(m => m["Name"]?.ToString() ?? "").Where(s => s.Length > 0).ToList();
        return g;
    }

    private static List<ManagementBaseObject> Sorgu(string kapsam, string wql)
    {
        try
        {
            using var s = new ManagementObjectSearcher(kapsam, wql);
            return s.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch { return new List<ManagementBaseObject>(); }
    }

    private static object? Deger(string anahtar, string ad)
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(anahtar); return k?.GetValue(ad); }
        catch { return null; }
    }

    private static bool AnahtarVar(string anahtar)
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(anahtar); return k is not null; }
        catch { return false; }
    }

    private static string Arasi(string s, string bas, string son)
    {
        var i = s.IndexOf(bas, StringComparison.Ordinal);
        if (i < 0) return "";
        i += bas.Length;
        var j = s.IndexOf(son, i, StringComparison.Ordinal);
        return j < 0 ? "" : s.Substring(i, j - i);
    }
}
