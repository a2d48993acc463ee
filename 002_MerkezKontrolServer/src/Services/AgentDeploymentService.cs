using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Ajanı uzak Windows makineye kurar: WMI ile bağlanır, varsa servisi durdurur, ajan dosyasını ve
/// yapılandırmasını yönetici paylaşımıyla (\\makine\C$\MerkezKontrol) kopyalar, servisi WMI
/// Win32_Process.Create ile oluşturup başlatır ve çalıştığını doğrular. WMI ve SMB yalnız Windows
/// sunucuda vardır; başka işletim sisteminde kurulum başarısız sonuçla döner. Her deneme dağıtım
/// kaydına yazılır.
/// </summary>
public sealed class AgentDeploymentService : IAgentDeploymentService
{
    private const string ServisAdi = "MerkezKontrol Agent";
    private const string KurulumKlasoru = @"C:\MerkezKontrol";

    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    private readonly IAgentRepository _depo;
    private readonly IConfiguration _config;
    private readonly ILogger<AgentDeploymentService> _logger;

    public AgentDeploymentService(IDbContextFactory<MerkezKontrolDbContext> dbFactory, IAgentRepository depo,
        IConfiguration config, ILogger<AgentDeploymentService> logger)
    {
        _dbFactory = dbFactory;
        _depo = depo;
        _config = config;
        _logger = logger;
    }

    public async Task<DeploymentResult> DeployAsync(DeploymentRequest request, Action<string>? onProgress = null, string? baslatan = null)
    {
        var host = (request.TargetHost ?? "").Trim();
        var hesap = DagitimKaydi.HesapAdi(request.Domain ?? "", request.Username ?? "");
        DeploymentResult Sonuc(bool ok, string mesaj) => new() { Success = ok, Message = mesaj, TargetHost = host };
        DeploymentResult sonuc;
        try
        {
            if (host.Length == 0) sonuc = Sonuc(false, "Hedef bilgisayar belirtilmedi.");
            else
            {
                var kurulum = string.IsNullOrWhiteSpace(request.AgentInstallerPath)
                    ? Path.Combine(AppContext.BaseDirectory, "AgentInstaller", "MerkezKontrol.Agent.exe")
                    : request.AgentInstallerPath;
                var sunucu = string.IsNullOrWhiteSpace(request.ServerUrl) ? _config["Deployment:ServerUrl"] ?? "" : request.ServerUrl;
                if (!File.Exists(kurulum)) sonuc = Sonuc(false, $"Ajan kurulum dosyası sunucuda bulunamadı: {kurulum}");
                else if (sunucu.Length == 0) sonuc = Sonuc(false, "Ajanın bağlanacağı sunucu adresi (Deployment:ServerUrl) tanımlı değil.");
                else
                {
                    string anahtar;
                    await using (var db = await _dbFactory.CreateDbContextAsync())
                        anahtar = await AuthSeedService.GetAgentSecretAsync(db);
                    var ayar = JsonSerializer.Serialize(new { Agent = new { ServerUrl = sunucu.TrimEnd('/'), Secret = anahtar } },
                        new JsonSerializerOptions { WriteIndented = true });
                    var mesaj = await Task.Run(() => WmiIleKur(host, hesap, request.Password ?? "", kurulum, ayar, onProgress));
                    sonuc = Sonuc(true, mesaj);
                }
            }
        }
        catch (PlatformNotSupportedException)
        {
            sonuc = Sonuc(false, "Uzaktan kurulum (WMI/SMB) yalnızca Windows üzerinde çalışan sunucudan yapılabilir. " +
                                 "Bu makineye ajanı kurulum betiğiyle (Manuel Dağıtım) kurun.");
        }
        catch (Exception ex)
        {
            sonuc = Sonuc(false, Acikla(ex));
        }

        if (sonuc.Success) _logger.LogInformation("[DEPLOY] {Host}: {Mesaj}", host, sonuc.Message);
        else _logger.LogWarning("[DEPLOY] {Host} kurulamadı: {Mesaj}", host, sonuc.Message);
        onProgress?.Invoke(sonuc.Message ?? "");
        await DagitimKaydi.YazAsync(_depo, _logger, host, baslatan ?? "", sonuc.Success, sonuc.Message ?? "", hesap);
        return sonuc;
    }

    private static string Acikla(Exception ex) => ex switch
    {
        UnauthorizedAccessException or ManagementException { ErrorCode: ManagementStatus.AccessDenied } =>
            "Erişim reddedildi: hesap hedef makinede yerel yönetici olmalı.",
        COMException c when (uint)c.HResult == 0x800706BA =>
            "Hedef makineye WMI ile ulaşılamadı (RPC sunucusu yok: makine kapalı ya da güvenlik duvarı engelliyor).",
        _ => HataCevirici.Turkce(ex),
    };

    private static string WmiIleKur(string host, string hesap, string sifre, string kurulum, string ayar, Action<string>? ilerleme)
    {
        ilerleme?.Invoke("WMI ile bağlanılıyor...");
        var secenek = new ConnectionOptions
        {
            Impersonation = ImpersonationLevel.Impersonate,
            Authentication = AuthenticationLevel.PacketPrivacy,
            EnablePrivileges = true,
            Timeout = TimeSpan.FromSeconds(30),
        };
        if (hesap.Length > 0) { secenek.Username = hesap; secenek.Password = sifre; }
        var kapsam = new ManagementScope($@"\\{host}\root\cimv2", secenek);
        kapsam.Connect();

        var servis = Servis(kapsam);
        if (servis != null && (string)servis["State"] != "Stopped")
        {
            ilerleme?.Invoke("Mevcut ajan servisi durduruluyor...");
            servis.InvokeMethod("StopService", null);
            for (int i = 0; i < 20 && (string?)Servis(kapsam)?["State"] != "Stopped"; i++) Thread.Sleep(1000);
        }

        ilerleme?.Invoke("Ajan dosyaları kopyalanıyor...");
        var paylasim = $@"\\{host}\C$";
        if (hesap.Length > 0)
            NativeMethods.ConnectToNetworkResource(new NativeNetworkResource { RemoteName = paylasim }, new NetworkCredential(hesap, sifre));
        var hedef = Path.Combine(paylasim, "MerkezKontrol");
        Directory.CreateDirectory(hedef);
        File.Copy(kurulum, Path.Combine(hedef, "MerkezKontrol.Agent.exe"), true);
        File.WriteAllText(Path.Combine(hedef, "appsettings.json"), ayar);

        ilerleme?.Invoke("Servis kuruluyor ve başlatılıyor...");
        var exe = $@"{KurulumKlasoru}\MerkezKontrol.Agent.exe";
        var komut = servis == null
            ? $"cmd.exe /c sc.exe create \"{ServisAdi}\" binPath= \"{exe}\" start= auto"
            : $"cmd.exe /c sc.exe config \"{ServisAdi}\" binPath= \"{exe}\" start= auto";
        komut += $" & sc.exe failure \"{ServisAdi}\" reset= 86400 actions= restart/10000/restart/10000/restart/30000 & sc.exe start \"{ServisAdi}\"";
        using (var islem = new ManagementClass(kapsam, new ManagementPath("Win32_Process"), null))
        {
            var girdi = islem.GetMethodParameters("Create");
            girdi["CommandLine"] = komut;
            var cikti = islem.InvokeMethod("Create", girdi, null);
            var kod = Convert.ToUInt32(cikti["ReturnValue"]);
            if (kod != 0) throw new InvalidOperationException($"Uzak komut başlatılamadı (Win32_Process.Create kodu {kod}).");
        }

        ilerleme?.Invoke("Servisin çalışması bekleniyor...");
        for (int i = 0; i < 30; i++)
        {
            Thread.Sleep(2000);
            if ((string?)Servis(kapsam)?["State"] == "Running") return "Ajan kuruldu, servis çalışıyor.";
        }
        throw new InvalidOperationException("Ajan kopyalandı ama servis çalışmaya başlamadı (antivirüs dosyayı engellemiş olabilir).");
    }

    private static ManagementObject? Servis(ManagementScope kapsam)
    {
        using var arama = new ManagementObjectSearcher(kapsam, new ObjectQuery($"SELECT Name, State FROM Win32_Service WHERE Name = '{ServisAdi}'"));
        return arama.Get().OfType<ManagementObject>().FirstOrDefault();
    }
}
