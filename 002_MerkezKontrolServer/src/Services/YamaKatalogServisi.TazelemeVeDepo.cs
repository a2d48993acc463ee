using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

public sealed partial class YamaKatalogServisi
{
    /// <summary>Katalog satırını yeniden denetler (manifest bilgisi yazılır). Hata yoksa null, varsa sebebi döner.</summary>
    private async Task<string?> SatiriTazeleAsync(int satirId, WingetDizinServisi.Dizin? dizin, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var k = await db.YamaKatalogu.FirstOrDefaultAsync(x => x.Id == satirId, ct);
        var g = k == null ? null : GirdiOlustur(k);
        if (k == null || g == null) return "Katalog girdisi bulunamadı.";
        try
        {
            var bi = await KatalogOkuAsync(Istemci(), g, ct, k.Id, dizin?.IdIle.GetValueOrDefault(g.WingetId)?.SonSurum);
            k.SonSurum = Kes(bi.Surum, 64);
            k.KurulumUrl = Kes(bi.Url, 1024);
            k.Sha256 = bi.Sha256.ToUpperInvariant();
            k.KurulumTuru = bi.Tur;
            k.SessizParametre = bi.Parametre;
            k.DosyaAdi = Kes(bi.DosyaAdi, 256);
            k.DenetimHatasi = "";
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            k.DenetimHatasi = Kes(HataCevirici.Turkce(ex), 512);
        }
        k.SonDenetim = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return k.DenetimHatasi.Length > 0 ? k.DenetimHatasi : null;
    }

    /// <summary>Satırın kurulum dosyasını indirir; SHA256 ve dosya imzası tutarsa depoya koyar,
    /// paketi ekler ya da günceller. Bir önceki sürümün dosyası kullanılmıyorsa silinir.</summary>
    private async Task DepoyaAlAsync(int id, string kim, CancellationToken ct)
    {
        await _indirmeKilidi.WaitAsync(ct);
        string? gecici = null;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        YamaKatalogEntity? k = null;
        try
        {
            k = await db.YamaKatalogu.FirstOrDefaultAsync(x => x.Id == id, ct);
            var g = k == null ? null : GirdiOlustur(k);
            if (k == null || g == null) return;
            if (k.KurulumUrl.Length == 0 || k.DosyaAdi.Length == 0 || k.Sha256.Length != 64)
            {
                await HataYazAsync(db, k, "Önce katalog denetlenmeli (sürüm bilgisi yok).", ct);
                return;
            }
            k.IndirmeDurumu = "indiriliyor"; k.IndirmeHatasi = "";
            await db.SaveChangesAsync(ct);

            Directory.CreateDirectory(RepoPath);
            var dosyaAdi = Path.GetFileName(k.DosyaAdi);
            var hedef = Path.Combine(RepoPath, dosyaAdi);
            gecici = hedef + ".yama-indiriliyor";
            var msi = k.KurulumTuru == "MSI";
            var (hash, boyut) = await IndirAsync(Istemci(), k.KurulumUrl, gecici, ct);
            if (!string.Equals(hash, k.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                await HataYazAsync(db, k, "İndirilen dosyanın SHA256 özeti katalogdakiyle uyuşmuyor.", ct);
                return;
            }
            if (!ImzaTutuyor(gecici, msi))
            {
                await HataYazAsync(db, k, msi ? "İndirilen dosya bir MSI paketi değil." : "İndirilen dosya bir Windows programı (exe) değil.", ct);
                return;
            }
            File.Move(gecici, hedef, true);
            gecici = null;

            var paket = k.PaketId is int pid ? await db.SoftwarePackages.FirstOrDefaultAsync(p => p.Id == pid, ct) : null;
            var eskiDosya = paket?.FileName ?? "";
            if (paket == null)
            {
                paket = new SoftwarePackageEntity { Category = Kes(g.Kategori, 64), CreatedAt = DateTimeOffset.UtcNow };
                db.SoftwarePackages.Add(paket);
            }
            paket.Name = Kes(g.Ad, 256);
            paket.Version = k.SonSurum;
            paket.Description = Kes(g.Aciklama, 512);
            paket.FileName = dosyaAdi;
            paket.FileSize = boyut;
            paket.SilentInstallArgs = k.SessizParametre;
            paket.InstallerType = k.KurulumTuru;
            paket.DetectionVersion = Kes(DosyaSurumu(hedef, msi) is { Length: > 0 } ds ? ds : k.SonSurum, 64);
            paket.IsActive = true;
            paket.UploadedBy = Kes(kim, 128);
            if (msi)
            {
                try
                {
                    var bilgi = MsiHelper.ReadMsiProperties(hedef);
                    if (!string.IsNullOrEmpty(bilgi.ProductCode)) { paket.DetectionType = "ProductCode"; paket.DetectionValue = bilgi.ProductCode; }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "[YAMA] MSI bilgisi okunamadı: {Dosya}", dosyaAdi); }
            }
            await db.SaveChangesAsync(ct);

            // Bir önceki sürümün dosyası saklanır; ondan önceki kullanılmıyorsa silinir.
            var silinecek = k.OncekiDosya;
            if (eskiDosya.Length > 0 && eskiDosya != dosyaAdi) k.OncekiDosya = Kes(eskiDosya, 512);
            k.PaketId = paket.Id;
            k.DepodakiSurum = k.SonSurum;
            k.IndirmeZamani = DateTimeOffset.UtcNow;
            k.IndirmeDurumu = "tamam"; k.IndirmeHatasi = "";
            k.Guncelleyen = Kes(kim, 128);
            await db.SaveChangesAsync(ct);
            if (silinecek.Length > 0 && silinecek != k.OncekiDosya && silinecek != dosyaAdi)
                await KullanilmiyorsaSilAsync(db, silinecek, ct);

            await _islemLog.YazAsync("Yama katalogu: depoya alindi", "Yazılım", null, g.Ad,
                $"{k.WingetId} {k.SonSurum} {k.KurulumTuru} ({boyut / 1048576.0:0.0} MB)", null, null, "ok", kim, null, ct);
        }
        catch (Exception ex) when (k != null && !ct.IsCancellationRequested)
        {
            try { await HataYazAsync(db, k, HataCevirici.Turkce(ex), CancellationToken.None); } catch { }
            throw;
        }
        finally
        {
            if (gecici != null) try { File.Delete(gecici); } catch { }
            _indirmeKilidi.Release();
        }
    }
}
