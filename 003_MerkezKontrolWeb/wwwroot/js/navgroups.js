// Yan menu gruplari: .nav-grup-baslik tiklaninca .nav-grup kapanir/acilir (data-kapali).
// Kapali gruplarin data-grup degerleri localStorage 'mk-nav-kapali' icinde tutulur.
(function () {
    var ANAHTAR = 'mk-nav-kapali';
    var oku = function () { try { return JSON.parse(localStorage.getItem(ANAHTAR) || '[]'); } catch (e) { return []; } };
    var ad = function (g) { return g.getAttribute('data-grup'); };
    var uygula = function () {
        var kapali = oku();
        document.querySelectorAll('.nav-grup').forEach(function (g) {
            if (g.mkHazir) return;
            g.mkHazir = true;
            // Ilk gosterimde etkin sayfanin grubu acik kalir.
            g.toggleAttribute('data-kapali', kapali.indexOf(ad(g)) >= 0 && !g.querySelector('.nav-link.active'));
        });
    };
    document.addEventListener('click', function (e) {
        var b = e.target.closest && e.target.closest('.nav-grup-baslik');
        if (!b) return;
        var g = b.closest('.nav-grup');
        if (!g) return;
        var kapali = oku().filter(function (x) { return x !== ad(g); });
        if (!g.hasAttribute('data-kapali')) kapali.push(ad(g));
        try { localStorage.setItem(ANAHTAR, JSON.stringify(kapali)); } catch (x) { }
        g.toggleAttribute('data-kapali');
    });
    var bekleyen = false;
    new MutationObserver(function () {
        if (bekleyen) return;
        bekleyen = true;
        requestAnimationFrame(function () { bekleyen = false; uygula(); });
    }).observe(document.body, { childList: true, subtree: true });
    uygula();
})();
