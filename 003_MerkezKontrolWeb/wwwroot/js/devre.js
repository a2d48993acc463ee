// Blazor devresi icin yeniden baglanma isleyicisi (App: reconnectionHandler: window.mkDevre.isleyici).
// Koptugunda pencereyi gosterir ve Blazor.reconnect() ile dener; geri gelince sayfa yenilenmez.
window.mkDevre = (function () {
    var SINIFLAR = ['components-reconnect-show', 'components-reconnect-failed', 'components-reconnect-rejected'];
    var ARALIK = 3000, EN_COK = 100, zamanlayici = null, deneme = 0, calisiyor = false;
    var goster = function (sinif) {
        var m = document.getElementById('components-reconnect-modal');
        if (!m) return;
        SINIFLAR.forEach(function (s) { m.classList.remove(s); });
        if (sinif) m.classList.add(sinif);
    };
    var durdur = function () { if (zamanlayici) clearTimeout(zamanlayici); zamanlayici = null; };
    var dene = function () {
        durdur();
        if (calisiyor) return;
        if (deneme++ >= EN_COK) { goster('components-reconnect-failed'); return; }
        calisiyor = true;
        Promise.resolve(window.Blazor && Blazor.reconnect ? Blazor.reconnect() : false).then(function (ok) {
            calisiyor = false;
            // false: sunucu devreyi tanimiyor (yeniden basladi ya da sure doldu); yeni sayfa gerekir.
            if (ok === false) { goster('components-reconnect-rejected'); return; }
            if (ok) { goster(null); return; }
            zamanlayici = setTimeout(dene, ARALIK);
        }, function () { calisiyor = false; zamanlayici = setTimeout(dene, ARALIK); });
    };
    document.addEventListener('visibilitychange', function () { if (!document.hidden && zamanlayici) dene(); });
    return {
        isleyici: {
            onConnectionDown: function () { durdur(); deneme = 0; goster('components-reconnect-show'); zamanlayici = setTimeout(dene, 500); },
            onConnectionUp: function () { durdur(); deneme = 0; goster(null); }
        }
    };
})();
