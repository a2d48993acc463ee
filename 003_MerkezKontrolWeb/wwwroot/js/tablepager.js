// table.data-table icin kendiliginden arama ve sayfalama.
// Sayfalama: 50 satirdan uzun tablolarda, data-sayfalama="kapali" degilse (tfoot.mk-sayfalayici).
// Arama: data-arama="kapali" degilse, sayfada .liste-arama yokken 20 satiri asan tablolarda (caption.mk-tablo-arama).
(function () {
    var BOYUT = 50, ARAMA_ESIGI = 20;
    var duz = function (s) { return (s || '').toLocaleLowerCase('tr'); };
    var metinYaz = function (e, m) { if (e.textContent !== m) e.textContent = m; };

    var dugme = function (yazi, eylem) {
        var b = document.createElement('button');
        b.type = 'button'; b.className = 'btn btn-sm btn-secondary'; b.textContent = yazi; b.dataset.eylem = eylem;
        return b;
    };

    var isle = function (t) {
        var satirlar = [];
        Array.prototype.forEach.call(t.tBodies, function (b) { satirlar.push.apply(satirlar, b.rows); });
        var aramaVar = t.dataset.arama !== 'kapali' && satirlar.length > ARAMA_ESIGI && !document.querySelector('.liste-arama');
        var cap = t.querySelector(':scope > caption.mk-tablo-arama');
        if (aramaVar && !cap) {
            cap = t.createCaption();
            cap.className = 'mk-tablo-arama';
            var g = document.createElement('input');
            g.type = 'search'; g.className = 'form-input'; g.placeholder = 'Tabloda ara...';
            g.addEventListener('input', function () { t.mkArama = duz(g.value.trim()); t.mkSayfa = 0; isle(t); });
            cap.appendChild(g);
        }
        var q = aramaVar ? (t.mkArama || '') : '';
        var uyan = q ? satirlar.filter(function (r) { return duz(r.textContent).indexOf(q) >= 0; }) : satirlar;

        var sayfali = t.dataset.sayfalama !== 'kapali' && uyan.length > BOYUT;
        var sayfaSayisi = Math.max(1, Math.ceil(uyan.length / BOYUT));
        var s = Math.min(t.mkSayfa || 0, sayfaSayisi - 1);
        t.mkSayfa = s;
        var gorunur = new Set(sayfali ? uyan.slice(s * BOYUT, (s + 1) * BOYUT) : uyan);
        satirlar.forEach(function (r) { var h = !gorunur.has(r); if (r.hidden !== h) r.hidden = h; });

        var alt = t.querySelector(':scope > tfoot.mk-sayfalayici');
        if (!sayfali) { if (alt) alt.remove(); return; }
        if (!alt) {
            alt = document.createElement('tfoot');
            alt.className = 'mk-sayfalayici';
            var td = alt.insertRow().insertCell();
            td.colSpan = 100;
            [dugme('«', 'ilk'), dugme('‹', 'geri'), document.createElement('span'), dugme('›', 'ileri'), dugme('»', 'son')]
                .forEach(function (e) { td.appendChild(e); });
            td.addEventListener('click', function (e) {
                var ey = e.target.dataset && e.target.dataset.eylem;
                if (!ey) return;
                var n = t.mkSayfaSayisi || 1;
                t.mkSayfa = ey === 'ilk' ? 0 : ey === 'son' ? n - 1 : Math.max(0, Math.min(n - 1, (t.mkSayfa || 0) + (ey === 'ileri' ? 1 : -1)));
                isle(t);
            });
            t.appendChild(alt);
        }
        t.mkSayfaSayisi = sayfaSayisi;
        metinYaz(alt.querySelector('span'), (s + 1) + ' / ' + sayfaSayisi + ' · ' + uyan.length + ' kayıt');
    };

    var tara = function () { document.querySelectorAll('table.data-table').forEach(isle); };
    var bekleyen = false;
    new MutationObserver(function () {
        if (bekleyen) return;
        bekleyen = true;
        requestAnimationFrame(function () { bekleyen = false; tara(); });
    }).observe(document.body, { childList: true, subtree: true, characterData: true });
    tara();
})();
