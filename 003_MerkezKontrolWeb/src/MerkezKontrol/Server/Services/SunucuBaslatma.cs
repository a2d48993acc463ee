/*
 * Runs the web application and turns a failure to open its listen addresses into a console report
 * and exit code 2. Calistir reads the configured URLs before starting so they can be printed, and
 * AdresHatasiMi, used as an exception filter, decides which failures are handled. Any other
 * exception from Run passes through unchanged.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// Kestrel'in dinlenecek adresi açamaması (port zaten kullanımda, izin yok)
/// durumunda nedeni ve denenen adresleri net yazıp temiz çıkıyoruz.
/// </summary>
public static class SunucuBaslatma
{
    public static void Calistir(WebApplication app, string uygulamaAdi)
    {
        var adresler = app.Configuration[WebHostDefaults.ServerUrlsKey] ?? "(belirtilmemiş)";

        try
        {
            // Run blocks until shutdown. Only exceptions that AdresHatasiMi accepts are caught
            // below; the filter runs before the stack unwinds.
            app.Run();
        }
        catch (Exception ex) when (AdresHatasiMi(ex))
        {
            Console.WriteLine();
            Console.WriteLine("=======================================================================");
            Console.WriteLine($"KRİTİK: {uygulamaAdi} dinlenecek adresi açamadı, başlatılmadı.");
            Console.WriteLine($"Denenen adresler: {adresler}");
            Console.WriteLine($"Hata: {ex.Message}");
            Console.WriteLine();
            Console.WriteLine("Adreslerden BİRİ bile açılamazsa uygulama hiç başlamaz; diğer portlar");
            Console.WriteLine("da dinlenmez. Portu büyük olasılıkla başka bir uygulama tutuyor");
            Console.WriteLine("(IIS/http.sys, başka bir servis ya da bu uygulamanın eski süreci).");
            Console.WriteLine();
            Console.WriteLine("Kontrol (PowerShell):");
            Console.WriteLine("  Get-NetTCPConnection -State Listen | Where-Object { $_.LocalPort -in 80,443,5002,5443 } |");
            Console.WriteLine("    Select-Object LocalPort, @{n='Surec';e={(Get-Process -Id $_.OwningProcess).ProcessName}}");
            Console.WriteLine("  (Surec = System ise port http.sys'te, yani IIS'te.)");
            Console.WriteLine();
            Console.WriteLine("Çözüm: çakışan adresi servisin --urls değerinden çıkarın:");
            Console.WriteLine("  nssm set <servis> AppParameters \"<dll> --urls https://0.0.0.0:443\"");
            Console.WriteLine("=======================================================================");
            // The process exits here instead of rethrowing, so nothing after Calistir runs.
            Environment.Exit(2);
        }
    }

    /// <summary>İstisnanın kendisi ya da bir iç istisnası adres-atama (bind/listen) hatası mı.</summary>
    private static bool AdresHatasiMi(Exception ex)
    {
        // Walks the exception and its InnerException chain, and a match at any depth counts. An
        // IOException qualifies only when its message contains "bind", ignoring case.
        for (var a = ex; a != null; a = a.InnerException)
        {
            if (a is Microsoft.AspNetCore.Connections.AddressInUseException) return true;
            if (a is IOException io && io.Message.Contains("bind", StringComparison.OrdinalIgnoreCase)) return true;
            if (a.InnerException == null) break;
        }
        return false;
    }
}
