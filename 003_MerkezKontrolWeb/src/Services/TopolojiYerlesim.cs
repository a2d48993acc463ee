/*
 * Computes a layered canvas layout for a network topology and returns boxes, leaf rows, headings
 * and SVG path strings for the edges. Hesapla maps edges onto both endpoints and runs
 * breadth-first searches from ordered backbone nodes to build a spanning forest. Childless
 * non-backbone children become leaves, and nodes that share a group key merge into one Ust box. A
 * second breadth-first pass over box adjacency places each box tree one column per depth, puts
 * isolated boxes in a four-column grid, and then applies saved positions. Yol finds a
 * breadth-first path over backbone nodes, and PortKisalt and Kirp shorten labels.
 */
using MerkezKontrol.Shared.Models;
using System.Globalization;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Görsel Topoloji için katmanlı (hiyerarşik) yerleştirme.
///
/// Ağaç: omurga cihazları komşuluk üzerinden genişlik öncelikli taranarak kurulur; merkez
/// (bağlanılan cihaz) önce gelir. Omurga olmayan ve çocuğu bulunmayan komşular ilgili
/// cihazın yaprakları sayılır.
///
/// GRUPLAMA: açıkken aynı gruptaki birden fazla cihaz tek bir grup kutusunda toplanır;
/// kapalı (daraltılmış) grup tek kutu olarak çizilir ve çizgileri grubun üzerinde birleşir.
///
/// Uçlar: bir cihazın en fazla on iki yaprağı gösterilir, kalanı "+N cihaz daha"
/// satırıyla özetlenir.
/// </summary>
public static class TopolojiYerlesim
{
    /// <summary>
    /// Sizes are in canvas units. The G constants are widths, and the Y constants and Y2 properties
    /// are heights.
    /// </summary>
    public const double KutuG = 196.0;
    public const double KutuY = 50.0;
    public const double SutunArasi = 120.0;
    public const double SatirArasi = 20.0;
    public const double YaprakG = 150.0;
    public const double YaprakY = 22.0;
    public const double YaprakAralik = 5.0;
    public const double YaprakSutun = 2.0;
    public const double GrupDolgu = 10.0;   // grup çevresi (Tailwind p-2.5)
    public const double GrupBaslik = 26.0;  // grup adı şeridinin yüksekliği
    public const double GrupIcBosluk = 16.0;
    public const double GrupUyeArasi = 10.0;
    public const double EtiketY = 15.0;
    /// <summary>
    /// Leaves shown per device; the rest collapse into one "+N" row.
    /// </summary>
    public const int YaprakSiniri = 12;

    /// <summary>
    /// Hesapla (X, Y SOL-ÜST köşe, tuval içi koordinat).
    /// gruplama: false olduğunda her cihaz kendi kutusunda yerleşir.
    /// kapaliGruplar: yerleşimi belirleyici olduğu için burada bilinmesi gerekir.
    /// </summary>
    public static Sonuc Hesapla(
        AgTopolojiDto veri,
        bool yapraklariGoster,
        string? merkezId = null,
        bool gruplama = true,
        IReadOnlySet<string>? kapaliGruplar = null)
    {
        var s = new Sonuc();
        // ToDictionary throws if two nodes share an Id.
        var dugum = veri.Dugumler.ToDictionary(d => d.Id);
        var komsu = dugum.Keys.ToDictionary(k => k, _ => new List<(string Ehil, AgKenarDto K)>());
        // Self-loops and edges with an unknown endpoint are skipped. Each kept edge is added on
        // both ends, so parallel edges appear twice.
        foreach (var k in veri.Kenarlar)
            if (dugum.ContainsKey(k.A) && dugum.ContainsKey(k.B) && k.A != k.B)
            { komsu[k.A].Add((k.B, k)); komsu[k.B].Add((k.A, k)); }

        // Ağaç.
        var sirali = veri.Dugumler
            .Where(d => d.Omurga)
            .OrderByDescending(d => d.Id == merkezId)
            .ThenByDescending(d => d.Id.StartsWith("c:") && !d.Taranmadi)
            .ThenByDescending(d => komsu[d.Id].Count(x => dugum[x.Ehil].Omurga))
            .ThenByDescending(d => komsu[d.Id].Count)
            .ThenBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The sort above picks tree roots: merkezId first, then ids starting with "c:" that are
        // not Taranmadi, then most backbone neighbours, most neighbours, and name. A key in
        // dugumUst marks a node as visited, and roots map to null.
        var dugumUst = new Dictionary<string, string?>();
        var cocuklar = dugum.Keys.ToDictionary(k => k, _ => new List<string>());
        var ziyaret = new List<string>();
        // Every backbone node not reached by an earlier search starts a new one, so each node gets
        // exactly one parent. Non-backbone nodes are only reached through a backbone tree.
        foreach (var d in sirali)
        {
            if (dugumUst.ContainsKey(d.Id)) continue;
            dugumUst[d.Id] = null;
            var kuyruk = new Queue<string>();
            kuyruk.Enqueue(d.Id);
            while (kuyruk.Count > 0)
            {
                var a = kuyruk.Dequeue();
                ziyaret.Add(a);
                // Backbone neighbours come first, then by name. This fixes the order of cocuklar
                // and, through it, the vertical order of child boxes.
                foreach (var (x, _) in komsu[a].OrderByDescending(z => dugum[z.Ehil].Omurga)
                                               .ThenBy(z => dugum[z.Ehil].Ad, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (dugumUst.ContainsKey(x)) continue;
                    dugumUst[x] = a;
                    cocuklar[a].Add(x);
                    kuyruk.Enqueue(x);
                }
            }
        }
        // These nodes get boxes: all backbone nodes, plus non-backbone nodes that gained children
        // during the search.
        var yaprak = ziyaret.Where(id => dugum[id].Omurga || cocuklar[id].Count > 0).ToList();
        var yaprakCocuk = new Dictionary<string, List<AgDugumDto>>();
        foreach (var a in yaprak)
        {
            // Only childless non-backbone children become leaves, sorted by Tur then name. A
            // backbone child, or a non-backbone child with its own children, gets a box instead.
            yaprakCocuk[a] = cocuklar[a].Where(c => !dugum[c].Omurga && cocuklar[c].Count == 0)
                .Select(c => dugum[c]).OrderBy(d => d.Tur).ThenBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (yaprakCocuk[a].Count > 0)
                s.YaprakListesi[a] = yaprakCocuk[a];
            foreach (var yc in yaprakCocuk[a]) s.YaprakSahibi[yc.Id] = a;
        }

        // GRUPLAMA: birden fazla üyesi olan grubun cihazları aynı kutuda toplanır.
        var grupUyeleri = new Dictionary<string, List<string>>();
        // An empty key means no group. Groups collect only box nodes, and UstId turns a one-member
        // group back into a plain box.
        if (gruplama)
            foreach (var a in yaprak)
            {
                var gr = AgHaritaAnahtari.Grup(dugum[a].TesisId, dugum[a].Grup);
                if (gr.Length == 0) continue;
                if (!grupUyeleri.TryGetValue(gr, out var ls)) grupUyeleri[gr] = ls = new();
                ls.Add(a);
            }

        var ustler = new Dictionary<string, Ust>();
        var ustSira = new List<string>();
        foreach (var a in yaprak)
        {
            // UstId gives the group key only for groups with more than one member, otherwise the
            // node's own id, so uId != a identifies a group box.
            var uId = UstId(a);
            s.DugumUst[a] = uId;
            if (!ustler.TryGetValue(uId, out var u))
            {
                // When grouping is on, a plain box still carries its node's group name, and a
                // non-empty name adds an EtiketY label strip to its height.
                bool grup = uId != a;
                ustler[uId] = u = new()
                {
                    Id = uId,
                    Grup = grup,
                    Ad = grup ? dugum[a].Grup.Trim()
                       : (gruplama ? dugum[a].Grup.Trim() : ""),
                    Kapali = grup && kapaliGruplar != null && kapaliGruplar.Contains(uId)
                };
                ustSira.Add(uId);
            }
            u.Uyeler.Add(a);
            // UcSayisi adds each member's own count and its leaf count. Sorunlu counts members
            // that are explicitly offline (false, not null) or not scanned.
            u.UcSayisi += dugum[a].UcSayisi + yaprakCocuk[a].Count;
            if (dugum[a].Cevrimici == false || dugum[a].Taranmadi) u.Sorunlu++;
        }
        // Any open group widens every tree column (see sutunG).
        var tesisliGrup = ustler.Values.Any(u => u.Grup && !u.Kapali);
        // Inner width grows to the larger value while leaves are shown, so two leaf columns fit.
        double icG = yapraklariGoster ? Math.Max(KutuG, 313) : KutuG;
        foreach (var u in ustler.Values)
        {
            u.G = u.Grup && !u.Kapali ? icG + SatirArasi + GrupIcBosluk : KutuG;
            // Example without leaves: an open group of two members is 26 + 50 + 50 + 10 + 10 = 146
            // high, a named plain box is 50 + 15 = 65, and a closed group is 50.
            u.Y2 = u.Grup && u.Kapali ? KutuY
                 : u.Grup ? GrupBaslik + u.Uyeler.Sum(YukseklikOf) + (u.Uyeler.Count - 1) * GrupUyeArasi + GrupDolgu
                 : YukseklikOf(u.Uyeler[0]) + (u.Ad.Length > 0 ? EtiketY : 0);
        }

        // Üst ağacı: kutular arası komşuluk üzerinden.
        var ustKomsu = ustler.Keys.ToDictionary(k => k, _ => new HashSet<string>());
        // Box adjacency comes from node edges whose ends both have boxes. Edges inside one box add
        // nothing.
        foreach (var k in veri.Kenarlar)
            if (s.DugumUst.TryGetValue(k.A, out var ua) && s.DugumUst.TryGetValue(k.B, out var ub) && ua != ub)
            { ustKomsu[ua].Add(ub); ustKomsu[ub].Add(ua); }
        var ustUst = new Dictionary<string, string>();
        var ustCocuk = ustler.Keys.ToDictionary(k => k, _ => new List<string>());
        var ustKok = new List<string>();
        // Boxes are visited in first-seen order, and neighbours in ustSira order rather than set
        // order, so the box forest is deterministic. ustKok keeps the root of each component.
        foreach (var a in ustSira)
        {
            if (ustUst.ContainsKey(a)) continue;
            ustUst[a] = null!;
            ustKok.Add(a);
            var kuyruk = new Queue<string>();
            kuyruk.Enqueue(a);
            while (kuyruk.Count > 0)
            {
                var n = kuyruk.Dequeue();
                foreach (var sk in ustSira.Where(ustKomsu[n].Contains))
                {
                    if (ustUst.ContainsKey(sk)) continue;
                    ustUst[sk] = n;
                    ustCocuk[n].Add(sk);
                    kuyruk.Enqueue(sk);
                }
            }
        }
        // Hiçbir komşusu olmayan tek cihazlar ayrı bir ızgarada kalır.
        var bant = new Dictionary<string, double>();
        // Horizontal step per tree depth. For example, with no leaves and no open group it is 196
        // + 120 = 316.
        double sutunG = (tesisliGrup ? icG + SatirArasi + GrupIcBosluk : icG) + SutunArasi;
        double y = SatirArasi;
        var tekler = new List<string>();
        foreach (var a in ustKok)
        {
            // Plain root boxes with no box neighbours go to the grid. Every other tree takes a
            // band, with a 34 gap below it.
            if (!ustler[a].Grup && ustCocuk[a].Count == 0 && ustKomsu[a].Count == 0) { tekler.Add(a); continue; }
            Yerlestir(a, 0, y);
            y += Bant(a) + 34;
        }
        var merkezUst = ustKok.FirstOrDefault(k => !tekler.Contains(k));
        // The centre is the first member of the first tree laid out, or null when every root went
        // to the grid.
        s.MerkezId = merkezUst == null ? null : ustler[merkezUst].Uyeler[0];
        if (tekler.Count > 0)
        {
            // The heading appears only when trees were drawn above the grid.
            if (tekler.Count < ustKok.Count)
            {
                s.Basliklar.Add(new("Bağlantısı bulunamayan switch'ler", SatirArasi, y + 12));
                y += GrupBaslik;
            }
            // Grid rows are as tall as the tallest isolated box plus GrupIcBosluk, with four boxes
            // per row 220 apart. Six boxes of height 50 give rows of 66, boxes 4 and 5 land at y +
            // 66, and y grows by 132.
            double sw = tekler.Max(t => ustler[t].Y2) + GrupIcBosluk;
            for (int i = 0; i < tekler.Count; i++)
            {
                var u = ustler[tekler[i]];
                u.X = SatirArasi + i % 4 * 220;
                u.Y = y + i / 4 * sw;
            }
            y += Math.Ceiling(tekler.Count / 4.0) * sw;
        }
        // Kaydedilmiş konumu olan kutular o konumda sabitlenir.
        foreach (var u in ustler.Values)
        {
            // Saved positions override the computed ones, clamped to at least 4. Groups look up
            // GrupKonumlari by group key, and plain boxes use their node's X and Y only when both
            // are set.
            AgNoktaDto? n = null;
            if (u.Grup) veri.GrupKonumlari.TryGetValue(u.Id, out n);
            else { var d = dugum[u.Uyeler[0]]; if (d?.X is { } gx && d.Y is { } gy) n = new() { X = gx, Y = gy }; }
            if (n is not null) { u.X = Math.Max(4, n.X); u.Y = Math.Max(4, n.Y); u.Sabit = true; }
        }

        // Each box node's rectangle (X, Y, width, height) is the endpoint for its edges. Every
        // member of a closed group maps to the group's rectangle.
        var kutuAt = new Dictionary<string, (double X, double Y, double G, double H)>();
        foreach (var ustId in ustSira)
        {
            var u = ustler[ustId];
            s.Ustler.Add(u);
            // Kapalı grubun üyeleri tek bir kutuda: çizgiler grubun kutusuna bağlanır.
            if (u.Grup && u.Kapali)
            {
                foreach (var a in u.Uyeler) kutuAt[a] = (u.X, u.Y, u.G, u.Y2);
                continue;
            }
            // Group members are indented by padding and stacked below the group header. A named
            // plain box starts below its label strip.
            double ix = u.Grup ? u.X + GrupDolgu + GrupIcBosluk : u.X;
            double iy = u.Grup ? u.Y + GrupBaslik : u.Y + (u.Ad.Length > 0 ? EtiketY : 0);
            foreach (var a in u.Uyeler)
            {
                s.Kutular.Add(new(dugum[a], ix, iy, KutuG, KutuY, ustId));
                kutuAt[a] = (ix, iy, KutuG, KutuY);
                YapraklariEkle(a, ix, iy, ustId);
                // The next member starts below this member's box and its leaf area, plus
                // GrupUyeArasi.
                iy += YukseklikOf(a) + GrupUyeArasi;
            }
        }

        // Box pairs are stored in ordinal order, so an edge in either direction hits the same key.
        var cizildi = new HashSet<(string, string)>();
        foreach (var k in veri.Kenarlar)
        {
            // Edges to leaves or to unreached nodes have no rectangle, so they draw no line.
            if (!kutuAt.TryGetValue(k.A, out var pk) || !kutuAt.TryGetValue(k.B, out var pj)) continue;
            var ust1 = s.DugumUst[k.A];
            var ust2 = s.DugumUst[k.B];
            // Edges inside a closed group are dropped. Inside an open group they bulge left of the
            // boxes by min(20, 8 + 0.06·dy); members 60 apart bulge 11.6.
            if (ust1 == ust2)
            {
                if (ustler[ust1].Kapali) continue;
                double iay = pk.Y + pk.H / 2, iby = pj.Y + pj.H / 2;
                double viaX = pk.X - Math.Min(SatirArasi, 8 + Math.Abs(iby - iay) * 0.06);
                string inYol = $"M{S(pk.X)} {S(iay)} C{S(viaX)} {S(iay)} {S(viaX)} {S(iby)} {S(pj.X)} {S(iby)}";
                s.Cizgiler.Add(new(k, inYol, pk.X - 4, Math.Max(iay, iby) - 8, "", "", Ek: false, Ic: true, Capa: "end"));
                continue;
            }
            // Kapalı grup içeren iki kutu arasında tek çizgi çizilir.
            if ((ustler[ust1].Kapali || ustler[ust2].Kapali) &&
                !cizildi.Add(string.CompareOrdinal(ust1, ust2) <= 0 ? (ust1, ust2) : (ust2, ust1)))
                continue;
            bool ham = ustUst.GetValueOrDefault(ust2) == ust1 || ustUst.GetValueOrDefault(ust1) == ust2;
            bool hiz = ustUst.GetValueOrDefault(ust2) == ust1;
            var (alt, ust, ilkP, sonP) = !hiz && ham ? (pk, pj, k.BPort, k.APort) : (pj, pk, k.APort, k.BPort);
            if (!ham && ust.X > alt.X) (alt, ust, (sonP, ilkP)) = (ust, alt, (ilkP, sonP));
            double ay = ust.Y + ust.H / 2, by = alt.Y + alt.H / 2;
            string yol, capa = "end"; double kx;
            // A child at least 24 to the right links the parent's right side to its left side. A
            // parent X 20 and child X 336 give ex 216, mx 276 and a label at 329. The mirrored
            // case anchors the label at start. Overlapping columns loop out 46 + 0.12·dy past both
            // right edges.
            if (alt.X >= ust.X + ust.G + 24)
            {
                double ex = ust.X + ust.G, bx = alt.X, mx = (ex + bx) / 2;
                yol = $"M{S(ex)} {S(ay)} C{S(mx)} {S(ay)} {S(mx)} {S(by)} {S(bx)} {S(by)}";
                kx = bx - 7;
            }
            else if (ust.X >= alt.X + alt.G + 24)
            {
                double ex = ust.X, bx = alt.X + alt.G, mx = (ex + bx) / 2;
                yol = $"M{S(ex)} {S(ay)} C{S(mx)} {S(ay)} {S(mx)} {S(by)} {S(bx)} {S(by)}";
                kx = bx + 7; capa = "start";
            }
            else
            {
                double kol = ust.X + ust.G, sag = alt.X + alt.G;
                double taniz = Math.Max(kol, sag) + 46 + Math.Abs(by - ay) * 0.12;
                yol = $"M{S(kol)} {S(ay)} C{S(taniz)} {S(ay)} {S(taniz)} {S(by)} {S(sag)} {S(by)}";
                kx = sag + 7; capa = "start";
            }
            // Ek marks edges outside the box tree.
            s.Cizgiler.Add(new(k, yol, kx, by, PortKisalt(ilkP), PortKisalt(sonP), Ek: !ham, Ic: false, Capa: capa));
        }

        double toplamG = 0, toplamY = y;
        foreach (var u in ustler.Values)
        {
            // A plain box counts as wider while leaves are shown so its leaf columns fit. Margins
            // of 80 and 24 are added below.
            toplamG = Math.Max(toplamG, u.X + Math.Max(u.G, !u.Grup && yapraklariGoster ? 316 : u.G));
            toplamY = Math.Max(toplamY, u.Y + u.Y2);
        }
        if (s.Yapraklar.Count > 0)
            toplamY = Math.Max(toplamY, s.Yapraklar.Max(y => y.Y + YaprakY));
        s.Genislik = toplamG + 80;
        s.Yukseklik = toplamY + 24;
        return s;

        string UstId(string id)
        {
            var gr = gruplama ? AgHaritaAnahtari.Grup(dugum[id].TesisId, dugum[id].Grup) : "";
            return gr.Length > 0 && grupUyeleri[gr].Count > 1 ? gr : id;
        }
        double Bant(string id)
        { if (bant.TryGetValue(id, out var yukseklik)) return yukseklik;
            var ac = ustCocuk[id];
            double h = ac.Sum(Bant) + Math.Max(0, ac.Count - 1) * SatirArasi;
            return bant[id] = Math.Max(ustler[id].Y2, h); }
        void Yerlestir(string id, int derinlik, double ust)
        {
            var ac = ustCocuk[id];
            double h = Bant(id), ch = ac.Sum(Bant) + Math.Max(0, ac.Count - 1) * SatirArasi;
            var u = ustler[id];
            u.X = SatirArasi + derinlik * sutunG;
            u.Y = ust + (h - u.Y2) / 2;
            double at = ust + (h - ch) / 2;
            foreach (var c in ac)
            {
                Yerlestir(c, derinlik + 1, at);
                at += Bant(c) + SatirArasi;
            }
        }
        double YukseklikOf(string id) => KutuY + YaprakAlan(id);
        // Yaprak alanı: yapraklar açıkken iki sütunlu satırlar; "+N daha" bir satır daha ister.
        double YaprakAlan(string id)
        {
            // Example: 15 leaves give 12 shown, plus 1 for the "+N" row, so 7 rows of two and 8 +
            // 7·27 = 197.
            int g = yapraklariGoster ? Math.Min(yaprakCocuk[id].Count, YaprakSiniri) : 0;
            if (g == 0) return 0;
            if (yaprakCocuk[id].Count > YaprakSiniri) g++;   // "+N daha" ayrı satır
            double satir = Math.Ceiling(g / 2.0);
            return 8 + satir * 27;
        }
        void YapraklariEkle(string id, double x, double y, string ustId)
        {
            // Leaf i goes in column i % 2 and row i / 2, and the "+N" row takes the next slot.
            // With 15 leaves, "+3 cihaz daha" lands at column 0, row 6.
            if (!yapraklariGoster || yaprakCocuk[id].Count == 0) return;
            var liste = yaprakCocuk[id];
            // Bir cihaza bağlı uç on ikiyi geçince on ikisi gösterilir, kalanı +N satırıyla birleşir.
            var göster = liste.Take(YaprakSiniri).ToList();
            for (int i = 0; i < göster.Count; i++)
                s.Yapraklar.Add(new(göster[i], göster[i].Ad, id,
                    x + 8 + (i % 2) * 155, y + KutuY + 8 + (i / 2) * 27, ustId));
            if (liste.Count > YaprakSiniri)
                s.Yapraklar.Add(new(null, $"+{liste.Count - YaprakSiniri} cihaz daha", id,
                    x + 8 + göster.Count % 2 * 155, y + KutuY + 8 + göster.Count / 2 * 27, ustId));
        }
    }

    /// <summary>Omurga cihazları üzerinden başlangıçtan hedefe en kısa yol (baştan sona kimlikler).</summary>
    public static List<string> Yol(AgTopolojiDto veri, string baslangic, string? hedef)
    {
        // A null target gives an empty list, and start equal to target gives just the start. Every
        // edge is rescanned per dequeued node, and only backbone nodes may be entered, while the
        // start itself need not be backbone.
        if (hedef is null || baslangic == hedef) return hedef is null ? [] : [baslangic];
        var omurga = veri.Dugumler.Where(d => d.Omurga).Select(d => d.Id).ToHashSet();
        var önceki = new Dictionary<string, string?> { [baslangic] = null };
        var kuyruk = new Queue<string>();
        kuyruk.Enqueue(baslangic);
        while (kuyruk.Count > 0)
        {
            var a = kuyruk.Dequeue();
            if (a == hedef) break;
            foreach (var k in veri.Kenarlar)
            {
                var x = k.A == a ? k.B : k.B == a ? k.A : null;
                if (x is null || önceki.ContainsKey(x) || !omurga.Contains(x)) continue;
                önceki[x] = a; kuyruk.Enqueue(x);
            }
        }
        var liste = new List<string>();
        // An unreachable target gives an empty list. Otherwise the path walks back through önceki
        // to the start's null entry and is reversed.
        if (!önceki.ContainsKey(hedef)) return liste;
        for (var a = hedef; a is not null; a = önceki[a]) liste.Add(a);
        liste.Reverse();
        return liste;
    }

    /// <summary>"TenGigabitEthernet1/0/6" gibi uzun port adlarının kısaltılmış biçimi.</summary>
    public static string PortKisalt(string port)
    {
        if (string.IsNullOrWhiteSpace(port)) return "";
        var s = port.Trim();
        // Only the first matching prefix is replaced, ignoring case; "TenGigabitEthernet1/0/6"
        // becomes "Te1/0/6", then Kirp caps it at 22 characters.
        foreach (var (uzun, kisa) in new[]
        {
            ("TenGigabitEthernet", "Te"), ("TwentyFiveGigE", "Twe"), ("FortyGigabitEthernet", "Fo"),
            ("HundredGigE", "Hu"), ("GigabitEthernet", "Gi"), ("FastEthernet", "Fa"),
            ("Port-channel", "Po"), ("Ethernet", "Eth")
        })
            if (s.StartsWith(uzun, StringComparison.OrdinalIgnoreCase))
            { s = kisa + s[uzun.Length..]; break; }
        return Kirp(s, 22);
    }

    /// <summary>Kesilen metnin sonuna "…" ekler.</summary>
    public static string Kirp(string s, int n) =>
        string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..(n - 1)] + "…";

    /// <summary>
    /// Invariant culture keeps "." as the decimal point in path data whatever the UI culture.
    /// </summary>
    private static string S(double d) => Math.Round(d, 1).ToString(CultureInfo.InvariantCulture);

    public sealed record Kutu(AgDugumDto D, double X, double Y, double G, double Y2, string UstId);
    /// <summary>
    /// D is null for the "+N cihaz daha" summary row, and SahipId is the box node that owns the
    /// leaf.
    /// </summary>
    public sealed record Yaprak(AgDugumDto? D, string Metin, string SahipId,
        double X, double Y, string UstId);
    /// <summary>
    /// Yol is SVG path data, and Capa is the label anchor ("start" or "end"). UstEtiket is the
    /// parent-side port for tree edges, and Ic marks edges inside one group.
    /// </summary>
    public sealed record Cizgi(
        AgKenarDto K, string Yol, double EtiketX, double EtiketY, string UstEtiket,
        string AltEtiket, bool Ek, bool Ic, string Capa);
    public sealed record Baslik(string Metin, double X, double Y);

    /// <summary>
    /// One drawn unit: a single device box, or a group of several. Uyeler is in visit order, and
    /// the first member stands for the box as a whole.
    /// </summary>
    public sealed class Ust
    {
        public string Id { get; init; } = "";
        public string Ad { get; init; } = "";
        public bool Grup { get; init; }
        public bool Kapali { get; init; }
        public double X { get; set; }
        public double Y { get; set; }
        public double G { get; set; }
        public double Y2 { get; set; }
        public int UcSayisi { get; set; }
        public int Sorunlu { get; set; }
        /// <summary>
        /// Set when a saved position replaced the computed one.
        /// </summary>
        public bool Sabit { get; set; }
        public List<string> Uyeler { get; } = [];
    }

    public sealed class Sonuc
    {
        public double Genislik { get; set; }
        public double Yukseklik { get; set; }
        public string? MerkezId { get; set; }
        public List<Ust> Ustler { get; } = [];
        public List<Kutu> Kutular { get; } = [];
        public List<Yaprak> Yapraklar { get; } = [];
        public List<Cizgi> Cizgiler { get; } = [];
        public List<Baslik> Basliklar { get; } = [];
        public Dictionary<string, List<AgDugumDto>> YaprakListesi { get; } = [];
        /// <summary>
        /// DugumUst maps each box node to its box id, and YaprakSahibi maps each leaf to the node
        /// whose box lists it.
        /// </summary>
        public Dictionary<string, string> DugumUst { get; } = [];
        public Dictionary<string, string> YaprakSahibi { get; } = [];
    }
}
