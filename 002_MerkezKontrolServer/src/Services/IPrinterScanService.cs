/*
 * Printer contract: probes one IP or a whole subnet with an SNMP community (default "public"), and
 * lists, fetches and deletes printers by integer id.
 */
using MerkezKontrol.Server.Data.Entities;

namespace MerkezKontrol.Server.Services;

public interface IPrinterScanService
{
    Task<PrinterEntity?> ScanPrinterAsync(string ip, string community = "public", CancellationToken ct = default);
    /// <summary>
    /// A forced variant of the single-IP probe with identical parameters.
    /// </summary>
    Task<PrinterEntity?> ScanPrinterForceAsync(string ip, string community = "public", CancellationToken ct = default);
    Task<List<PrinterEntity>> ScanSubnetForPrintersAsync(string subnet, string community = "public", CancellationToken ct = default);
    Task<List<PrinterEntity>> GetAllPrintersAsync();
    Task<PrinterEntity?> GetPrinterAsync(int id);
    Task DeletePrinterAsync(int id);
}
