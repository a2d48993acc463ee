using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MerkezKontrol.Agent.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

// İki sunucu fikstürü aynı .agent-id dosyasını paylaşır: sınıflar sırayla koşar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MerkezKontrol.Agent.Tests;

/// <summary>
/// Derlenmiş sunucuyu (TestSunucusu) test veritabanına karşı bir loopback portunda, lisans denetiminin arkasında
/// başlatır, yöneticiyle giriş yapar, kurulum betiğinden ajan anahtarını alır ve ajanın kendi AgentHubClient'ını bağlar.
/// </summary>
public class SunucuFixture : IAsyncLifetime
{
    private static readonly string VeritabaniKoku = Environment.GetEnvironmentVariable("MK_AJAN_TEST_DB") ?? "merkezkontrol_ajan_test";
    /// <summary>Lisans yüklü mü (değilse denetim yürürlükte: DEMO sınırları).</summary>
    protected virtual bool Lisansli => true;
    public string Veritabani => Lisansli ? VeritabaniKoku : VeritabaniKoku + "_demo";
    public string BaglantiDizesi => $"Server=127.0.0.1;Port=3306;Database={Veritabani};User=mk;Password=mk";

    private Process? _sunucu;
    private readonly StringBuilder _sunucuCiktisi = new();
    public string Url { get; private set; } = "";
    /// <summary>Sunucu sürecinin klasörü (AppContext.BaseDirectory: AgentInstaller/ burada aranır).</summary>
    public string SunucuDizini { get; private set; } = "";
    public string Anahtar { get; private set; } = "";
    public HttpClient Panel { get; private set; } = null!;
    public AgentHubClient Ajan { get; private set; } = null!;
    private readonly CancellationTokenSource _durdur = new();

    public async Task InitializeAsync()
    {
        Mysql($"DROP DATABASE IF EXISTS {Veritabani}; CREATE DATABASE {Veritabani} CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
        var dll = SunucuDll();
        SunucuDizini = Path.GetDirectoryName(dll)!;
        var port = BosPort();
        Url = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.EnvironmentVariables["ConnectionStrings__DefaultConnection"] = BaglantiDizesi;
        psi.EnvironmentVariables["MK_TEST_LISANS"] = Lisansli ? "1" : "0";
        // Sunucu, ajana verdiği indirme adreslerini isteğin geldiği adresten kurar (appsettings'teki :5001 değil).
        psi.EnvironmentVariables["Deployment__ServerUrl"] = " ";
        // Test süreci yarıda kesilse de sunucu onunla kapanır: kalan eski sunucu aynı veritabanındaki işleri (zamanlanmış görev) kapmasın.
        psi.EnvironmentVariables["MK_TEST_UST_SUREC"] = Process.GetCurrentProcess().Id.ToString();
        _sunucu = Process.Start(psi)!;
        _sunucu.OutputDataReceived += (_, e) => { lock (_sunucuCiktisi) _sunucuCiktisi.AppendLine(e.Data); };
        _sunucu.ErrorDataReceived += (_, e) => { lock (_sunucuCiktisi) _sunucuCiktisi.AppendLine(e.Data); };
        _sunucu.BeginOutputReadLine();
        _sunucu.BeginErrorReadLine();
        await SaglikBekle();

        Panel = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url + "/") };
        var giris = await Panel.PostAsync("api/Auth/login",
            new StringContent("{\"username\":\"admin\",\"password\":\"Ilk-Giris-2026\"}", Encoding.UTF8, "application/json"));
        Assert.True(giris.IsSuccessStatusCode, "Yönetici girişi başarısız: " + await giris.Content.ReadAsStringAsync());
        // Ajan anahtarı sunucunun verdiği yoldan: kurulum betiği.
        var betik = await Panel.GetStringAsync("api/Agents/install-script?serverUrl=" + Uri.EscapeDataString(Url));
        Anahtar = Regex.Match(betik, @"\$AgentSecret = '([^']+)'").Groups[1].Value;
        Assert.False(string.IsNullOrEmpty(Anahtar), "Kurulum betiğinde ajan anahtarı yok");

        if (!Lisansli) return; // güç olayları süreçte bir kez bildirilir: fikstür ajanı yalnız lisanslı sunucuya bağlanır
        try { File.Delete(Path.Combine(AppContext.BaseDirectory, "son_acilis.txt")); } catch { }
        Ajan = AjanOlustur();
        // Worker gibi: tepsi simgesi kendi UI iş parçacığında, hub bağlantısından önce başlar.
        new SelfServiceTrayService(NullLogger<SelfServiceTrayService>.Instance,
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Agent:ServerUrl"] = Url }).Build()).Start();
        await Ajan.ConnectAsync(_durdur.Token).WithTimeout(TimeSpan.FromSeconds(60));
    }

    /// <summary>Program.cs'deki kayıtların aynısıyla (appsettings yerine bellek içi ayar) bir ajan istemcisi.</summary>
    public AgentHubClient AjanOlustur()
    {
        var ayar = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Agent:ServerUrl"] = Url,
            ["Agent:Secret"] = Anahtar,
            ["Agent:Tesis"] = ""
        }).Build();
        AgentTlsPolicy.Configure(ayar);
        var lf = NullLoggerFactory.Instance;
        return new AgentHubClient(lf.CreateLogger<AgentHubClient>(), ayar, lf,
            new HardwareInventoryService(lf.CreateLogger<HardwareInventoryService>()),
            new FileManagerService(lf.CreateLogger<FileManagerService>()),
            new DefenderService(lf.CreateLogger<DefenderService>()),
            new DosyaDagitimAlici(lf.CreateLogger<DosyaDagitimAlici>()),
            new WindowsUpdateService(lf.CreateLogger<WindowsUpdateService>()));
    }

    public async Task<T> Bekle<T>(Func<Task<T?>> oku, Func<T, bool> tamam, int saniye = 30)
    {
        var son = DateTime.UtcNow.AddSeconds(saniye);
        T? deger = default;
        while (DateTime.UtcNow < son)
        {
            deger = await oku();
            if (deger is not null && tamam(deger)) return deger;
            await Task.Delay(500);
        }
        throw new Xunit.Sdk.XunitException("Beklenen durum oluşmadı. Son değer: " + JsonSerializer.Serialize(deger));
    }

    public static string Mysql(string sql)
    {
        var psi = new ProcessStartInfo("mysql", $"-h127.0.0.1 -umk -pmk -N -e \"{sql}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var cikti = p.StandardOutput.ReadToEnd();
        var hata = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("mysql: " + hata);
        return cikti.Trim();
    }

    private async Task SaglikBekle()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var son = DateTime.UtcNow.AddSeconds(180);
        while (DateTime.UtcNow < son)
        {
            if (_sunucu!.HasExited) break;
            try { if ((await http.GetAsync(Url + "/health")).IsSuccessStatusCode) return; } catch { }
            await Task.Delay(1000);
        }
        string cikti;
        lock (_sunucuCiktisi) cikti = _sunucuCiktisi.ToString();
        throw new InvalidOperationException("Sunucu başlamadı:\n" + (cikti.Length > 4000 ? cikti.Substring(cikti.Length - 4000) : cikti));
    }

    private static string SunucuDll()
    {
        var dizin = new DirectoryInfo(AppContext.BaseDirectory);
        while (dizin is not null && !Directory.Exists(Path.Combine(dizin.FullName, "tests", "MerkezKontrol.TestSunucusu"))) dizin = dizin.Parent;
        if (dizin is null) throw new DirectoryNotFoundException("tests/MerkezKontrol.TestSunucusu bulunamadı");
        return new[] { "Debug", "Release" }
            .Select(c => Path.Combine(dizin.FullName, "tests", "MerkezKontrol.TestSunucusu", "bin", c, "net10.0", "MerkezKontrol.TestSunucusu.dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            ?? throw new FileNotFoundException("Test sunucusu derlenmemiş (MerkezKontrol.TestSunucusu.dll)");
    }

    private static int BosPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async Task DisposeAsync()
    {
        _durdur.Cancel();
        try { if (Ajan is not null) await Ajan.DisposeAsync(); } catch { }
        try { if (_sunucu is { HasExited: false }) { _sunucu.Kill(); _sunucu.WaitForExit(10000); } } catch { }
    }
}

/// <summary>
/// Lisanslı sunucu ve ajanı bütün test sınıfları paylaşır: <c>[Collection(AjanKoleksiyonu.Ad)]</c>
/// (güç olayları gibi süreçte bir kez bildirilenler ilk bağlanan ajana gider).
/// </summary>
[CollectionDefinition(Ad)]
public sealed class AjanKoleksiyonu : ICollectionFixture<SunucuFixture>
{
    public const string Ad = "Ajan";
}

/// <summary>Lisans yüklü olmayan sunucu (DEMO sınırları yürürlükte), kendi veritabanında.</summary>
public sealed class LisanssizSunucuFixture : SunucuFixture
{
    protected override bool Lisansli => false;
}

internal static class GorevUzantilari
{
    public static async Task WithTimeout(this Task gorev, TimeSpan sure)
    {
        if (await Task.WhenAny(gorev, Task.Delay(sure)) != gorev) throw new TimeoutException("Ajan sunucuya bağlanamadı");
        await gorev;
    }

    public static async Task<T> WithResult<T>(this Task<T> gorev, TimeSpan sure)
    {
        if (await Task.WhenAny(gorev, Task.Delay(sure)) != gorev) throw new TimeoutException("Cevap gelmedi");
        return await gorev;
    }
}
