// Topoloji haritasi: svg.topo-svg icin kaydirma/yakinlastirma (viewBox) ve duzenleme kipinde kutu tasima.
// Icerik olculeri g.topo-icerik data-g/data-y, merkez cihaz data-mx/data-my. Tasima bitince
// .NET tarafindaki KutuTasindi(pin, dx, dy) cagrilir.
window.mkTopoloji = (function () {
    var EN_AZ = 0.1, EN_COK = 4, OKUNUR = 0.6;
    var durum = function (svg) { return svg.mkTopo || (svg.mkTopo = { x: 0, y: 0, olcek: 1 }); };
    var icerik = function (svg) {
        var g = svg.querySelector('.topo-icerik'), n = function (a) { return parseFloat(g && g.getAttribute(a)) || 0; };
        return { g: n('data-g'), y: n('data-y'), mx: n('data-mx'), my: n('data-my') };
    };
    var ciz = function (svg) {
        var d = durum(svg), w = svg.clientWidth || 1, h = svg.clientHeight || 1;
        svg.setAttribute('viewBox', d.x + ' ' + d.y + ' ' + (w / d.olcek) + ' ' + (h / d.olcek));
        var o = svg.parentNode && svg.parentNode.querySelector('.topo-olcek');
        if (o) o.textContent = '%' + Math.round(d.olcek * 100);
    };
    var olcekle = function (svg, carpan, px, py) {
        var d = durum(svg), w = svg.clientWidth, h = svg.clientHeight;
        if (px === undefined) { px = w / 2; py = h / 2; }
        var hx = d.x + px / d.olcek, hy = d.y + py / d.olcek;
        d.olcek = Math.min(EN_COK, Math.max(EN_AZ, d.olcek * carpan));
        d.x = hx - px / d.olcek; d.y = hy - py / d.olcek;
        ciz(svg);
    };
    var sigdir = function (svg) {
        var d = durum(svg), i = icerik(svg), w = svg.clientWidth || 1, h = svg.clientHeight || 1, pay = 20;
        if (!i.g || !i.y) { d.x = 0; d.y = 0; d.olcek = 1; ciz(svg); return; }
        d.olcek = Math.min(EN_COK, Math.min((w - 2 * pay) / i.g, (h - 2 * pay) / i.y));
        if (d.olcek >= OKUNUR) {
            d.x = (i.g - w / d.olcek) / 2; d.y = (i.y - h / d.olcek) / 2;
        } else {
            // Tamami okunamayacak kadar kucuk kalirsa merkez cihaz sol ortada olacak sekilde okunur olcek kullanilir.
            d.olcek = OKUNUR;
            d.x = i.mx - pay / d.olcek; d.y = i.my - h / 2 / d.olcek;
        }
        ciz(svg);
    };
    var bagla = function (svg) {
        var surukle = null;
        svg.addEventListener('wheel', function (e) {
            e.preventDefault();
            var r = svg.getBoundingClientRect();
            olcekle(svg, e.deltaY < 0 ? 1.15 : 1 / 1.15, e.clientX - r.left, e.clientY - r.top);
        }, { passive: false });
        svg.addEventListener('pointerdown', function (e) {
            if (e.button !== 0) return;
            var ust = svg.classList.contains('topo-duzenle') && e.target.closest('.topo-ust[data-pin]:not(.sabit)');
            surukle = { ust: ust || null, bx: e.clientX, by: e.clientY, d: Object.assign({}, durum(svg)), basladi: false, id: e.pointerId };
        });
        svg.addEventListener('pointermove', function (e) {
            if (!surukle || e.pointerId !== surukle.id) return;
            var dx = e.clientX - surukle.bx, dy = e.clientY - surukle.by;
            if (!surukle.basladi) {
                if (Math.abs(dx) + Math.abs(dy) < 4) return;
                surukle.basladi = true;
                svg.setPointerCapture(e.pointerId);
                svg.classList.add(surukle.ust ? 'topo-tasiniyor' : 'topo-surukleniyor');
            }
            var o = durum(svg).olcek;
            if (surukle.ust) surukle.ust.setAttribute('transform', 'translate(' + dx / o + ' ' + dy / o + ')');
            else { var d = durum(svg); d.x = surukle.d.x - dx / o; d.y = surukle.d.y - dy / o; ciz(svg); }
        });
        var bitir = function (e) {
            if (!surukle || e.pointerId !== surukle.id) return;
            var s = surukle;
            surukle = null;
            if (!s.basladi) return;
            // Surukleme sonundaki tiklama bir secim sayilmasin.
            svg.mkEngel = true;
            setTimeout(function () { svg.mkEngel = false; svg.classList.remove('topo-surukleniyor', 'topo-tasiniyor'); }, 0);
            if (s.ust && svg.mkRef && e.type === 'pointerup') {
                var o = durum(svg).olcek, dx = (e.clientX - s.bx) / o, dy = (e.clientY - s.by) / o;
                svg.mkRef.invokeMethodAsync('KutuTasindi', s.ust.getAttribute('data-pin'), dx, dy)
                    .finally(function () { s.ust.removeAttribute('transform'); });
            } else if (s.ust) s.ust.removeAttribute('transform');
        };
        svg.addEventListener('click', function (c) { if (svg.mkEngel) { c.stopPropagation(); c.preventDefault(); } }, true);
        svg.addEventListener('pointerup', bitir);
        svg.addEventListener('pointercancel', bitir);
        if (window.ResizeObserver) new ResizeObserver(function () { ciz(svg); }).observe(svg);
    };
    return {
        hazirla: function (svg, sigdirilsin, ref) {
            if (!svg) return;
            svg.mkRef = ref;
            if (!svg.mkBagli) { svg.mkBagli = true; bagla(svg); sigdirilsin = true; }
            if (sigdirilsin) sigdir(svg); else ciz(svg);
        },
        odakla: function (svg, x, y) {
            var d = durum(svg);
            d.x = x - svg.clientWidth / 2 / d.olcek; d.y = y - svg.clientHeight / 2 / d.olcek;
            ciz(svg);
        },
        yakinlas: function (svg, carpan) { olcekle(svg, carpan); },
        sigdir: sigdir
    };
})();
