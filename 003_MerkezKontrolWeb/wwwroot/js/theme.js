// Tema (dark/light) ve yazi boyutu: <html data-theme data-yazi>, tarayicida localStorage'da tutulur.
(function () {
    var BOYUTLAR = ['kucuk', 'normal', 'buyuk', 'cok-buyuk'], kok = document.documentElement;
    var oku = function (k, v) { try { return localStorage.getItem(k) || v; } catch (e) { return v; } };
    var yaz = function (k, v) { try { localStorage.setItem(k, v); } catch (e) { } };
    var tema = function () { return oku('mk-tema', 'dark') === 'light' ? 'light' : 'dark'; };
    var boyut = function () { var b = oku('mk-yazi', 'normal'); return BOYUTLAR.indexOf(b) < 0 ? 'normal' : b; };
    var uygula = function () {
        if (kok.getAttribute('data-theme') !== tema()) kok.setAttribute('data-theme', tema());
        if (kok.getAttribute('data-yazi') !== boyut()) kok.setAttribute('data-yazi', boyut());
    };
    uygula();
    // Sayfa yenilemeden gelen gezinme <html> ozniteliklerini silerse yeniden yazilir.
    new MutationObserver(uygula).observe(kok, { attributes: true, attributeFilter: ['data-theme', 'data-yazi'] });

    window.mkTema = tema;
    window.mkTemaDegistir = function () { yaz('mk-tema', tema() === 'dark' ? 'light' : 'dark'); uygula(); return tema(); };
    window.mkYaziBoyutu = boyut;
    window.mkYaziBoyutuSec = function (b) { if (BOYUTLAR.indexOf(b) >= 0) yaz('mk-yazi', b); uygula(); return boyut(); };
    window.mkTercihOku = function () { return { yaziBoyutu: boyut(), tema: tema() }; };
    window.mkTercihUygula = function (b, t) {
        if (BOYUTLAR.indexOf(b) >= 0) yaz('mk-yazi', b);
        if (t === 'dark' || t === 'light') yaz('mk-tema', t);
        uygula();
    };
})();
