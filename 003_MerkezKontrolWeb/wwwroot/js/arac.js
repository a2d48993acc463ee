// Kucuk yardimcilar: dosya indirme, pano, yazdirma, yukari cikma, klasor surukle-birak.
(function () {
    // Adresten indirme (bilet adresleri gibi); tarayici indirmeyi baslattiysa true.
    window.mkAdresIndir = function (ad, adres) {
        try {
            var a = document.createElement('a');
            a.href = adres; a.download = ad || ''; a.rel = 'noopener'; a.style.display = 'none';
            document.body.appendChild(a); a.click(); a.remove();
            return true;
        } catch (e) { console.error(e); return false; }
    };
    // Bellekteki icerigi indirir: veri base64 metin, Uint8Array ya da duz metin (metinMi=true) olabilir.
    var blobIndir = function (ad, veri, tur, metinMi) {
        try {
            var parca = veri;
            if (!metinMi && typeof veri === 'string') {
                var ikili = atob(veri), b = new Uint8Array(ikili.length);
                for (var i = 0; i < ikili.length; i++) b[i] = ikili.charCodeAt(i);
                parca = b;
            }
            var url = URL.createObjectURL(new Blob([parca], { type: tur || 'application/octet-stream' }));
            var sonuc = window.mkAdresIndir(ad, url);
            setTimeout(function () { URL.revokeObjectURL(url); }, 60000);
            return sonuc;
        } catch (e) { console.error(e); return false; }
    };
    window.mkIndir = function (ad, veri, tur) { return blobIndir(ad, veri, tur, false); };
    window.mkMetinIndir = function (ad, metin, tur) { return blobIndir(ad, metin, tur || 'text/plain;charset=utf-8', true); };

    // Pano: guvenli baglam yoksa (http://ip) eski execCommand yolu denenir.
    window.clipboardHelper = {
        writeText: function (metin) {
            if (navigator.clipboard && window.isSecureContext) return navigator.clipboard.writeText(metin);
            var t = document.createElement('textarea');
            t.value = metin; t.style.position = 'fixed'; t.style.opacity = '0';
            document.body.appendChild(t); t.select();
            var ok = false;
            try { ok = document.execCommand('copy'); } finally { t.remove(); }
            return ok ? Promise.resolve() : Promise.reject(new Error('Panoya kopyalanamadi'));
        }
    };

    // Baslik ve hazir HTML'i yeni pencerede yazdirir.
    window.mkYazdir = function (baslik, govde) {
        var w = window.open('', '_blank');
        if (!w) throw new Error('Açılır pencere engellendi');
        w.document.write('<!DOCTYPE html><html lang="tr"><head><meta charset="utf-8"><title></title><style>' +
            'body{font:12px Arial,sans-serif;color:#000;margin:16px}h1{font-size:18px}h2{font-size:14px;margin:18px 0 6px}' +
            'table{border-collapse:collapse;width:100%}th,td{border:1px solid #999;padding:3px 6px;text-align:left}th{background:#eee}' +
            '</style></head><body>' + govde + '</body></html>');
        w.document.title = baslik;
        w.document.close();
        w.focus();
        setTimeout(function () { w.print(); }, 200);
    };

    window.mkYukariCik = function () {
        window.scrollTo({ top: 0, behavior: 'smooth' });
        document.querySelectorAll('.content-area, .main-content').forEach(function (e) { e.scrollTo({ top: 0, behavior: 'smooth' }); });
    };

    // Klasor surukle-birak: dosya girdilerinin goreli yollarini toplar. izle(kapId) bir kez, oku(kapId) yuklemede.
    var EN_COK = 400, secimler = {};
    var girisOku = function (giris, dosyalar, yollar) {
        return new Promise(function (tamam, hata) {
            if (giris.isFile) {
                giris.file(function (f) { dosyalar.push(f); yollar.push(giris.fullPath.replace(/^\//, '')); tamam(); }, hata);
            } else if (giris.isDirectory) {
                var okuyucu = giris.createReader(), hepsi = [];
                var parti = function () {
                    okuyucu.readEntries(function (g) {
                        if (!g.length) {
                            hepsi.reduce(function (p, c) { return p.then(function () { return girisOku(c, dosyalar, yollar); }); }, Promise.resolve()).then(tamam, hata);
                        } else { hepsi = hepsi.concat(Array.prototype.slice.call(g)); parti(); }
                    }, hata);
                };
                parti();
            } else tamam();
        });
    };
    window.mkKlasor = {
        izle: function (kapId) {
            var kap = document.getElementById(kapId);
            if (!kap || kap.mkIzleniyor) return;
            kap.mkIzleniyor = true;
            kap.addEventListener('change', function (e) {
                var g = e.target;
                if (!g || g.type !== 'file') return;
                if (g.mkHazir) { g.mkHazir = false; return; }
                var y = [], klasor = false;
                for (var i = 0; i < g.files.length; i++) { var r = g.files[i].webkitRelativePath || ''; if (r) klasor = true; y.push(r || g.files[i].name); }
                secimler[kapId] = { yollar: klasor ? y : null, sebep: null };
            }, true);
            kap.addEventListener('drop', function (e) {
                var dt = e.dataTransfer, g = kap.querySelector('input[type=file]:not([webkitdirectory])');
                if (!dt || !dt.items || !g || typeof DataTransfer === 'undefined') return;
                var girisler = [];
                for (var i = 0; i < dt.items.length; i++) { var x = dt.items[i].webkitGetAsEntry && dt.items[i].webkitGetAsEntry(); if (x) girisler.push(x); }
                if (!girisler.some(function (x) { return x.isDirectory; })) return;
                e.preventDefault();
                var dosyalar = [], yollar = [];
                var bitir = function (sebep) {
                    var yeni = new DataTransfer();
                    if (!sebep) dosyalar.forEach(function (f) { yeni.items.add(f); });
                    secimler[kapId] = { yollar: sebep ? null : yollar, sebep: sebep };
                    g.files = yeni.files; g.mkHazir = true;
                    g.dispatchEvent(new Event('change', { bubbles: true }));
                };
                girisler.reduce(function (p, c) { return p.then(function () { return girisOku(c, dosyalar, yollar); }); }, Promise.resolve())
                    .then(function () { bitir(dosyalar.length > EN_COK ? 'Klasörde ' + dosyalar.length + ' dosya var; tek seferde en fazla ' + EN_COK + ' dosya gönderilebilir.' : null); },
                        function () { bitir('Klasör okunamadı.'); });
            }, true);
        },
        oku: function (kapId) {
            var s = secimler[kapId] || { yollar: null, sebep: null };
            delete secimler[kapId];
            return s;
        }
    };
})();
