// Yan menude arama: .sidebar icindeki input.nav-arama, .nav-link baglantilarini metne gore suzer.
// Eslesmesi olmayan .nav-grup gizlenir, eslesmesi olan acilir (data-arama-acik). Enter ilk sonuca gider, Esc temizler.
(function () {
    var duz = function (s) {
        return (s || '').toLocaleLowerCase('tr').replace(/ı/g, 'i').normalize('NFD').replace(/[\u0300-\u036f]/g, '');
    };
    var suz = function (giris) {
        var menu = giris.closest('.sidebar') || document, q = duz(giris.value.trim());
        menu.querySelectorAll('.nav-link').forEach(function (a) { a.hidden = q !== '' && duz(a.textContent).indexOf(q) < 0; });
        menu.querySelectorAll('.nav-grup').forEach(function (g) {
            g.hidden = q !== '' && !g.querySelector('.nav-link:not([hidden])');
            if (q !== '') g.setAttribute('data-arama-acik', ''); else g.removeAttribute('data-arama-acik');
        });
    };
    document.addEventListener('input', function (e) { if (e.target.matches && e.target.matches('.nav-arama')) suz(e.target); });
    document.addEventListener('keydown', function (e) {
        var g = e.target;
        if (!g.matches || !g.matches('.nav-arama')) return;
        if (e.key === 'Escape') { g.value = ''; suz(g); }
        if (e.key === 'Enter') {
            e.preventDefault();
            var ilk = Array.prototype.find.call((g.closest('.sidebar') || document).querySelectorAll('.nav-link'),
                function (a) { return a.offsetParent !== null; });
            if (ilk) { ilk.click(); g.value = ''; suz(g); }
        }
    });
})();
