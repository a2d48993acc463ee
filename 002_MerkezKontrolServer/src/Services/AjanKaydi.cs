using MerkezKontrol.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>Bilgisayar kaydını ve ajan kimliğine bağlı geçmişini siler.</summary>
public static class AjanKaydi
{
    /// <summary>Silinen bilgisayarın adını döner; kayıt yoksa null.</summary>
    public static async Task<string?> SilAsync(MerkezKontrolDbContext db, string agentId, CancellationToken ct)
    {
        var ajan = await db.Agents.FirstOrDefaultAsync(a => a.AgentId == agentId, ct);
        if (ajan == null) return null;
        // Ajan kimliği taşıyan tablolar (birleştirmede taşınanlarla aynı liste).
        foreach (var (tablo, kolon) in AgentRepository.KimlikTasinanTablolar)
            await db.Database.ExecuteSqlRawAsync($"DELETE FROM `{tablo}` WHERE `{kolon}` = {{0}}", new object[] { agentId }, ct);
        db.Agents.Remove(ajan);
        await db.SaveChangesAsync(ct);
        return string.IsNullOrEmpty(ajan.MachineName) ? agentId : ajan.MachineName;
    }
}
