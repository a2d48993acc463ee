/*
 * Builds the recipient list for a facility notification by combining the agent's facility email
 * field with the central "ItNotificationEmails" setting and dropping duplicates that differ only
 * in case. Subjects get the facility name as a bracketed prefix.
 */
namespace MerkezKontrol.Server.Services;

using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;

public sealed class TesisBildirimServisi
{
    private readonly IDbContextFactory<MerkezKontrolDbContext> _dbFactory;
    public TesisBildirimServisi(IDbContextFactory<MerkezKontrolDbContext> dbFactory) { _dbFactory = dbFactory; }

    public async Task<Hedef> AlicilarAsync(string? agentId, CancellationToken ct = default)
    {
        // A fresh context comes from the factory on each call and is disposed on return.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var adresler = new List<string>();
        var tesisAdi = "";
        if (!string.IsNullOrWhiteSpace(agentId))
        {
            var bilgi = await db.Agents.AsNoTracking().Join(db.Facilities.AsNoTracking(), a => a.FacilityId, f => f.Id, (a, f) => new { a, f })
                .Where(x => x.a.AgentId == agentId).Select(x => new { Name = x.f.Name, Email = x.f.Email })
                .FirstOrDefaultAsync(ct);
            // With no matching agent or a blank agentId, the facility name stays empty and only
            // central addresses are returned.
            if (bilgi is not null)
            {
                tesisAdi = bilgi.Name;
                adresler.AddRange(Ayikla(bilgi.Email));
            }
        }
        var merkez = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == "ItNotificationEmails", ct);
        adresler.AddRange(Ayikla(merkez?.Value));
        // tekrarları teke düşür (büyük/küçük harf duyarsız)
        return new Hedef(adresler.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), tesisAdi);
    }

    /// <summary>Virgül/noktalı-virgülle ayrılmış e-posta metninden e-postaları ayıklar.</summary>
    public static List<string> Ayikla(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham)) return new List<string>();
        return ham.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(e => e.Contains('@'))
            .ToList();
    }

    /// <summary>
    /// A blank facility name returns the subject unchanged.
    /// </summary>
    public static string Konu(string tesisAdi, string konu) =>
        string.IsNullOrWhiteSpace(tesisAdi) ? konu : $"[{tesisAdi}] {konu}";

    public record Hedef(List<string> Adresler, string TesisAdi);
}
