using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Harici bir surecin cikti ve hata akislarini bayt olarak okuyup tek metne cozer.
/// </summary>
public static class KomutCiktisi
{
    /// <summary>
    /// Surecin standart cikti ve hata akislarini arkaplanda okur ve zaman asimina kadar surecin bitmesini bekler.
    /// </summary>
    public static (string ciktı, string hata) Oku(Process proc, int zamanAsimiMs)
    {
        // Both streams are read at the same time, because if one pipe fills up while nobody reads
        // it, the child process blocks and WaitForExit never returns.
        var cikti = Task.Run(() => TumunuOku(proc.StandardOutput.BaseStream));
        var hata = Task.Run(() => TumunuOku(proc.StandardError.BaseStream));
        proc.WaitForExit(zamanAsimiMs);
        // The reads get up to five more seconds; a read that has not finished is treated as empty
        // output, not as an error.
        Task.WaitAll(new Task[] { cikti, hata }, 5000);
        return (Coz(cikti.IsCompletedSuccessfully ? cikti.Result : Array.Empty<byte>()),
                Coz(hata.IsCompletedSuccessfully ? hata.Result : Array.Empty<byte>()));
    }

    private static byte[] TumunuOku(Stream akis)
    {
        using var bellek = new MemoryStream();
        akis.CopyTo(bellek);
        return bellek.ToArray();
    }

    /// <summary>
    /// Katı UTF-8 başarısız olursa (örn. windows-1254 metinleri) yerel OEM kod tablosu denenir.
    /// </summary>
    public static string Coz(byte[] bayt)
    {
		if (bayt.Length == 0)
			return "";
		// Strict UTF-8 throws on invalid bytes instead of silently inserting U+FFFD, which is what
		// makes the OEM fallback possible.
		try { return KatiUtf8.GetString(bayt); }
		catch (DecoderFallbackException) { return Oem.Value.GetString(bayt); }
	}

	private static readonly UTF8Encoding KatiUtf8 = new(false, throwOnInvalidBytes: true);

	private static readonly Lazy<Encoding> Oem = new(() =>
	{
		try
		{
			// .NET 8 provides no OEM code pages until this provider is registered. If anything
			// fails, Latin1 is used, which can decode any byte.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
		}
		catch { return Encoding.Latin1; }
	});
}
