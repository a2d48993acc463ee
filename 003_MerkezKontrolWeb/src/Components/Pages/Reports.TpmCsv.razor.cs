/*
 * Builds a tab-separated TPM inventory report from the loaded machine data, filtered by the
 * current TPM filter and sorted by machine name, then hands the text to the download helper.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Shared;
using MerkezKontrol.Web.Services;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Components.Pages;

public partial class Reports : ComponentBase
{
    /// <summary>TPM envanterini CSV olarak indir</summary>
    private async Task ExportTpmCsvAsync()
    {
        // "present" keeps machines reporting a TPM; "absent" also catches machines with no TPM
        // data at all; any other value exports everything.
        var rows = _tpmFilter switch
        {
            "present" => _data.Where(d => d.Inventory.Tpm?.IsPresent == true).ToList(),
            "absent"  => _data.Where(d => d.Inventory.Tpm?.IsPresent != true).ToList(),
            _         => _data
        };

        var sb = new System.Text.StringBuilder();
        // Every row below must emit these eight columns in this order.
        sb.AppendLine("Bilgisayar\tIP Adresi\tTPM\tSürüm\tÜretici\tEtkin\tAktif\tİşletim Sistemi");
        foreach (var d in rows.OrderBy(r => r.MachineName))
        {
            var hasTpm   = d.Inventory.Tpm?.IsPresent == true;
            // Only the first trimmed entry of a comma-separated list is kept, e.g. "2.0, 0, 1.59"
            // gives "2.0".
            var spec     = d.Inventory.Tpm?.SpecVersion?.Split(',')
                               .Select(s => s.Trim()).FirstOrDefault() ?? "";
            var tpmDurum = hasTpm ? "Var" : "Yok";
            var tpmSurum = hasTpm ? spec : "";
            var tpmUretici = d.Inventory.Tpm?.ManufacturerId ?? "";
            // The ! relies on hasTpm implying Tpm is non-null; machines without a TPM get empty
            // cells.
            var tpmEtkin   = hasTpm ? (d.Inventory.Tpm!.IsEnabled   ? "Evet" : "Hayır") : "";
            var tpmAktif   = hasTpm ? (d.Inventory.Tpm!.IsActivated ? "Evet" : "Hayır") : "";
            sb.AppendLine($"{d.MachineName}\t{d.IpAddress}\t{tpmDurum}\t{tpmSurum}\t{tpmUretici}\t{tpmEtkin}\t{tpmAktif}\t{d.Inventory.Windows?.ProductName ?? ""}");
        }

        // Trimming drops the final line break so the file does not end with an empty line.
        await DosyaIndirme.CsvAsync(JS, "TPM_Raporu.csv", [sb.ToString().TrimEnd('\r', '\n')]);
    }
}
