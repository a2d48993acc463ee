// Ajan testlerinin sunucusu, ürünün parçası değil. Sunucuyu Program.cs'in kurduğu gibi (appsettings.json,
// ConnectionStrings__DefaultConnection) Kestrel'de --urls adresinde barındırır. MK_TEST_LISANS=1 ise LisansServisi'ne
// lisans durumunu yalnız bu test kurulumu kendi çağrısıyla verir (ürün kodu vermez); yoksa lisans denetimi yürürlükte.
using MerkezKontrol.Server.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

static class TestSunucusu
{
    static async Task Main(string[] args)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var adres = new Uri(args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5001");
        var lisansli = Environment.GetEnvironmentVariable("MK_TEST_LISANS") == "1";
        var f = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseEnvironment("Production");
            if (lisansli) b.UseSetting("Lisans:DogrulamaAdresi", "");
        });
        f.UseKestrel(o => o.Listen(System.Net.IPAddress.Loopback, adres.Port));
        f.StartServer();
        if (lisansli)
            typeof(LisansServisi).GetProperty(nameof(LisansServisi.AktifLisans))!.SetValue(f.Services.GetRequiredService<LisansServisi>(),
                new LisansServisi.LisansPayload
                {
                    LisansKodu = "TEST", UrunAdi = "MerkezKontrol", FirmaAdi = "Test", LisansTipi = "Suresiz",
                    MaxKullanici = 50, MaxTerminal = 500, OlusturmaTarihi = DateTime.Now.AddDays(-1).ToString("s"),
                });
        // Başlatan test süreci (MK_TEST_UST_SUREC) bitince sunucu da biter; yoksa elle durdurulana dek çalışır.
        if (int.TryParse(Environment.GetEnvironmentVariable("MK_TEST_UST_SUREC"), out var ust))
            await System.Diagnostics.Process.GetProcessById(ust).WaitForExitAsync();
        else await Task.Delay(Timeout.Infinite);
    }
}
