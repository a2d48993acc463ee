/*
 * Exports a semicolon-separated warranty report: one header row, then one row per item from
 * GarantiSirali, where values from the GarantiBul lookup take precedence over the item's own
 * inventory data, before CsvGonder sends the rows.
 */
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Components;
using static MerkezKontrol.Shared.Saat;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports : ComponentBase
{
    async Task CsvSatirlariIndir()
    {
        var satirlar = new List<string>
        {
            "Bilgisayar;Tesis;KunyeNo;Uretici;Model;SeriNo;Alim;GarantiBitisi;Kalan(gun);Kaynak;SonSorgu;Tedarikci",
        };

        foreach (var d in GarantiSirali())
        {
            var s = GarantiBul(d.AgentId);
            // With no lookup result, or a null Bitis, the item's own WarrantyEnd is used.
            var bitis = s?.Bitis ?? d.WarrantyEnd;

            // Counts days from Bugun to the end date's date part, so an end date three days before
            // Bugun gives "-3". A missing end date gives an empty cell.
            string kalan = bitis is { } b ? (b.Date - Bugun).Days.ToString() : "";
            satirlar.Add(string.Join(';',
                CsvAlani(d.MachineName),
                CsvAlani(d.TesisAdi),
                CsvAlani(d.KunyeNo),
                CsvAlani(s?.Uretici ?? d.Inventory.Windows?.ComputerManufacturer),
                CsvAlani(d.Inventory.Windows?.ComputerModel),
                CsvAlani(s?.SeriNo ?? d.Inventory.Bios?.SerialNumber),
                d.PurchaseDate?.ToString("dd.MM.yyyy") ?? "",
                bitis?.ToString("dd.MM.yyyy") ?? "",
                kalan,
                CsvAlani(KaynakMetni(s)),
                s?.SonSorgu?.ToString("dd.MM.yyyy") ?? "",
                CsvAlani(d.Supplier)));
        }

        await CsvGonder(satirlar, "garanti-demirbas");
    }
}
