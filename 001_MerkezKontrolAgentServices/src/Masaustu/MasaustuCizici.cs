using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services.Masaustu;

/// <summary>
/// Masaüstü politikasının görseli: donanım/durum bilgisini masaüstü arka planının üstüne yazıp jpg olarak kaydeder.
/// Saf kütüphane: dosya yolu, giriş ve bilgi çözücü alır; win32/winreg yok, test edilebilir.
/// </summary>
public static class MasaustuCizici
{
    /// <summary>Arka planı ve yazıları çizip jpg yazar — başarılıysa true (çizilemezse false).
    /// monitorler verilirse arka planı her ekranın üstüne ayrı ayrı çizer; verilmezse tek parça çizer.
    /// Bilgi yazısı blokBolgeleri verilirse onların, yoksa her ekranın üstüne çizilir.</summary>
    public static bool Ciz(MasaustuPolitikasi p, string arkaPlanDosya, string hedefDosya,
        int genislik, int yukseklik, Func<string, string> degerBul, Action<string>? gunluk = null,
        IReadOnlyList<Rectangle>? monitorler = null,
        IReadOnlyList<Rectangle>? blokBolgeleri = null)
    {
        try
        {
            // Sizes are clamped to the range 800×600 up to 15360×8640; for example, 640×480 is
            // drawn as 800×600.
            genislik = Math.Clamp(genislik, 800, 15360);
            yukseklik = Math.Clamp(yukseklik, 600, 8640);
            // With no monitor list the whole canvas is treated as one screen.
            var liste = monitorler is { Count: > 0 } ? monitorler : new[] { new Rectangle(0, 0, genislik, yukseklik) };

            using var tuval = new Bitmap(genislik, yukseklik, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(tuval))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                var satirlar = SatirlariHazirla(p, degerBul);

                // bilgi yazısı blok bölgelerinin üstüne konur; blok bölgesi yoksa tüm ekranlara
                IReadOnlyList<Rectangle> blokGovde = blokBolgeleri is { Count: > 0 } ? blokBolgeleri : liste;

                // Every background is drawn before any text, so text on overlapping regions is
                // never covered by a later background.
                foreach (var ekran in liste)
                    ArkaPlaniCiz(g, ekran, arkaPlanDosya, p.ArkaPlanRengi, p.Sigdirma);
                if (satirlar.Count > 0)
                    foreach (var ekran in blokGovde)
                        YaziyiCiz(g, ekran, p, satirlar);
            }

            var dizin = Path.GetDirectoryName(hedefDosya);
            if (!string.IsNullOrEmpty(dizin)) Directory.CreateDirectory(dizin);
            // The image is written to a temporary file first, so the target is replaced only after
            // a complete JPEG exists.
            var tmp = hedefDosya + ".tmp";
            using (var encoderParams = new EncoderParameters(1))
            {
                encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                tuval.Save(tmp, codec, encoderParams);
            }
            if (File.Exists(hedefDosya)) File.Delete(hedefDosya);
            File.Move(tmp, hedefDosya);
            return true;
        }
        catch (Exception ex)
        {
            gunluk?.Invoke("Masaüstü görseli üretilemedi: " + HataCevirici.Turkce(ex));
            return false;
        }
    }

    /// <summary>Arka planı <paramref name="bolge"/> üstüne çizer — ekran başına bir kez çağrılır; her ekrana aynı görsel konur.</summary>
    private static void ArkaPlaniCiz(Graphics g, Rectangle bolge, string? dosya, string? renk, string sigdirma = "doldur")
    {
        // The solid color is filled first, so the region stays colored when the image is missing
        // or cannot be decoded.
        using (var fircaRenk = new SolidBrush(RenkCevir(renk, Color.FromArgb(15, 23, 42))))
            g.FillRectangle(fircaRenk, bolge);

        if (string.IsNullOrWhiteSpace(dosya) || !File.Exists(dosya)) return;
        try
        {
            // FromFile dosyayı kilitler; akışa alıp kapat.
            using var akis = new MemoryStream(File.ReadAllBytes(dosya));
            using var kaynak = Image.FromStream(akis);
            GorseliYerlestir(g, kaynak, bolge, sigdirma);
        }
        catch { /* görsel okunamadıysa renk halde kalır */ }
    }

    /// <summary>Görseli yerleştirir. doldur: alanı kaplayacak şekilde ölçekleyip ortalar, taşan kırpılır;
    /// sigdir: taşmadan tamamı sığsın (boş kalan alan arka plan);
    /// ortala: ölçeksiz, tam orta (görsel alandan küçükse arka plan çerçeve gibi kalır);
    /// uzat: oranı bozarak ekrana yayar; dose: orijinal boyutta döşer.</summary>
    private static void GorseliYerlestir(Graphics g, Image kaynak, Rectangle bolge, string sigdirma)
    {
        var eski = g.Clip;
        // The clip keeps cropped or tiled overflow from reaching neighbouring monitors; the
        // previous clip is restored afterwards.
        g.SetClip(bolge);
        try
        {
            switch ((sigdirma ?? "").ToLowerInvariant())
            {
                case "uzat":    // oran korunmaz — ekrana gerilerek yayılır
                    g.DrawImage(kaynak, bolge);
                    break;

                case "ortala":  // ölçeksiz, tam orta; alandan büyükse taşan kırpılır
                    g.DrawImage(kaynak,
                        bolge.X + (bolge.Width - kaynak.Width) / 2,
                        bolge.Y + (bolge.Height - kaynak.Height) / 2,
                        kaynak.Width, kaynak.Height);
                    break;

                case "dose":    // orijinal boyutta döşe, ölçeklemez
                    for (int y = bolge.Y; y < bolge.Bottom; y += kaynak.Height)
                        for (int x = bolge.X; x < bolge.Right; x += kaynak.Width)
                            g.DrawImage(kaynak, x, y, kaynak.Width, kaynak.Height);
                    break;

                case "sigdir":  // en geniş tam görünüm — marka/logo için
                    // Example: a 1920×1080 region with a 1000×1000 image gives min(1.92, 1.08) =
                    // 1.08, so the image is drawn 1080×1080, centred, with side bars.
                    Olcekle(g, kaynak, bolge, Math.Min((double)bolge.Width / kaynak.Width,
                                                       (double)bolge.Height / kaynak.Height));
                    break;

                default:        // doldur: alanı kaplar, taşan kırpılır
                    // For the same input max(1.92, 1.08) = 1.92, so the image is drawn 1920×1920
                    // and the top and bottom are clipped.
                    Olcekle(g, kaynak, bolge, Math.Max((double)bolge.Width / kaynak.Width,
                                                       (double)bolge.Height / kaynak.Height));
                    break;
            }
        }
        finally
        {
            g.Clip = eski;
        }
    }

    private static void Olcekle(Graphics g, Image kaynak, Rectangle bolge, double oran)
    {
        int w = (int)Math.Round(kaynak.Width * oran);
        int h = (int)Math.Round(kaynak.Height * oran);
        g.DrawImage(kaynak, bolge.X + (bolge.Width - w) / 2, bolge.Y + (bolge.Height - h) / 2, w, h);
    }

    private static List<string> SatirlariHazirla(
        MasaustuPolitikasi p, Func<string, string> degerBul)
    {
        var satirlar = new List<string>();
        foreach (var alan in p.Alanlar)
        {
            string deger;
            try { deger = degerBul(alan) ?? ""; } catch { deger = ""; }
            // An empty value skips the whole line, label included, and an exception from the
            // lookup counts as empty.
            if (string.IsNullOrWhiteSpace(deger)) continue;   // bilinmiyorsa yazmak yalandır
            satirlar.Add($"{MasaustuAlanlari.Etiket(alan)}: {deger}");
        }
        if (!string.IsNullOrWhiteSpace(p.EkMetin))
            satirlar.AddRange(p.EkMetin.Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0));
        return satirlar;
    }

    private static void YaziyiCiz(Graphics g, Rectangle bolge, MasaustuPolitikasi p, List<string> satirlar)
    {
        // The scale never goes below 1; for example, size 16 on a 2160-pixel-high region gives 32
        // px, and results are clamped to 8–96.
        double olc = Math.Max(1.0, bolge.Height / 1080.0);
        float boyut = (float)Math.Clamp(p.YaziBoyutu * olc, 8.0, 96.0);
        using var fontBes = new Font("Segoe UI", boyut, FontStyle.Regular, GraphicsUnit.Pixel);
        using var fontBase = new Font("Segoe UI", boyut, FontStyle.Bold, GraphicsUnit.Pixel);
        float satirYuk = boyut * 1.55f;

        // kutu genişliği: en uzun satır (başlık kalın — onun ölçüsü alınır) + iç boşluk ×2
        float enUzun = 0f;
        // The first line is measured in bold because it is drawn in bold; a later line with the
        // same text is also measured in bold.
        foreach (var s in satirlar) { var o = g.MeasureString(s, (s == satirlar[0]) ? fontBase : fontBes); if (o.Width > enUzun) enUzun = o.Width; }
        float iicBosluk = boyut * 1.2f;
        float metinGen = enUzun + iicBosluk * 2;
        float metinYuk = satirlar.Count * satirYuk + iicBosluk * 2;
        float kenar = (float)(40 * olc);

        (float x, float y) = p.Konum switch
        {
            "sol-ust" => (bolge.X + kenar, bolge.Y + kenar),
            "sol-alt" => (bolge.X + kenar, bolge.Bottom - metinYuk - kenar),
            "sag-alt" => (bolge.Right - metinGen - kenar, bolge.Bottom - metinYuk - kenar),
            "orta"    => (bolge.X + (bolge.Width - metinGen) / 2f, bolge.Y + (bolge.Height - metinYuk) / 2f),
            _         => (bolge.Right - metinGen - kenar, bolge.Y + kenar), // sag-ust
        };
        // bölgenin sol/üst kenarından dışarı taşırma
        x = Math.Max(bolge.X, x);
        // Only the left and top edges are clamped, so a box larger than the region can still run
        // past the right or bottom edge.
        y = Math.Max(bolge.Y, y);

        if (p.KutuSaydamligi > 0)
        {
            // Opacity is taken as a percentage: 50 × 2.55 gives alpha 127, and values above 100
            // are capped at 255.
            int alfa = (int)Math.Clamp(p.KutuSaydamligi * 2.55, 0, 255);
            using var fircaKutu = new SolidBrush(Color.FromArgb(alfa, 0, 0, 0));
            using var yol = YuvarlakDikdortgen(x, y, metinGen, metinYuk, boyut * 0.6f);
            g.FillPath(fircaKutu, yol);
        }

        var renk = RenkCevir(p.YaziRengi, Color.White);
        using var fircaYazi = new SolidBrush(renk);
        using var gol = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
        float ty = y + iicBosluk;
        for (int i = 0; i < satirlar.Count; i++)
        {
            var font = i == 0 ? fontBase : fontBes;   // ilk satır başlık — kalın
            // The shadow is drawn 1.5 px down and right before the text so that it sits behind the
            // text.
            g.DrawString(satirlar[i], font, gol, x + iicBosluk + 1.5f, ty + 1.5f);
            g.DrawString(satirlar[i], font, fircaYazi, x + iicBosluk, ty);
            ty += satirYuk;
        }
    }

    private static GraphicsPath YuvarlakDikdortgen(float x, float y, float w, float h, float r)
    {
        var yol = new GraphicsPath();
        // The radius is capped at half the shorter side, so the corner arcs never overlap.
        r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2f));
        yol.AddArc(x, y, r * 2, r * 2, 180, 90);
        yol.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        yol.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        yol.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        yol.CloseFigure();
        return yol;
    }

    private static Color RenkCevir(string? deger, Color varsayilan)
    {
        if (string.IsNullOrWhiteSpace(deger)) return varsayilan;
        try
        {
            var d = deger.Trim();
            // Only the #RRGGBB form is accepted; any other form or a bad hex digit falls back to
            // the default color.
            if (d.StartsWith('#') && d.Length == 7)
                return Color.FromArgb(
                    Convert.ToInt32(d.Substring(1, 2), 16),
                    Convert.ToInt32(d.Substring(3, 2), 16),
                    Convert.ToInt32(d.Substring(5, 2), 16));
        }
        catch { }
        return varsayilan;
    }
}
