// Uzak ekran betigi: /ekran-akisi WebSocket'inden gelen KarePaketi karelerini tuvale cizer (tur 1 tam kare,
// 2 karolar; kucuk uclu basliklar), denetim kipinde fare/klavye olaylarini RemoteTab'a (Girdi) iletir.
window.remoteControl = (function () {
    function baglan(d, bilet) {
        var ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ekran-akisi?b=' + bilet);
        ws.binaryType = 'arraybuffer';
        ws.onmessage = function (e) { d.sira = d.sira.then(function () { return ciz(d, new Uint8Array(e.data)); }).catch(function () { }); };
        ws.onclose = function () {
            if (d.bitti) return;
            setTimeout(function () { if (!d.bitti) d.ref.invokeMethodAsync('YeniBilet').then(function (b) { baglan(d, b); }); }, 1000);
        };
        d.ws = ws;
    }

    function resim(bayt) { return createImageBitmap(new Blob([bayt], { type: 'image/jpeg' })); }

    async function ciz(d, b) {
        var c = d.tuval, g = c.getContext('2d');
        if (b[0] !== 1 && b[0] !== 2) {
            var tam = await resim(b);
            if (c.width !== tam.width || c.height !== tam.height) { c.width = tam.width; c.height = tam.height; }
            g.drawImage(tam, 0, 0);
            return;
        }
        var v = new DataView(b.buffer, b.byteOffset, b.byteLength);
        var w = v.getUint16(1, true), h = v.getUint16(3, true), n = v.getUint16(5, true), o = 7;
        if (c.width !== w || c.height !== h) { c.width = w; c.height = h; }
        var karolar = [];
        for (var i = 0; i < n; i++) {
            var x = v.getUint16(o, true), y = v.getUint16(o + 2, true), u = v.getInt32(o + 8, true);
            karolar.push({ x: x, y: y, p: resim(b.subarray(o + 12, o + 12 + u)) });
            o += 12 + u;
        }
        for (var k = 0; k < karolar.length; k++) g.drawImage(await karolar[k].p, karolar[k].x, karolar[k].y);
    }

    function nokta(c, e) {
        var r = c.getBoundingClientRect();
        return Math.round((e.clientX - r.left) * c.width / r.width) + ' ' + Math.round((e.clientY - r.top) * c.height / r.height);
    }

    function dinle(d) {
        var c = d.tuval, son = 0;
        function gonder(s) { if (d.denetim) d.ref.invokeMethodAsync('Girdi', s); }
        c.addEventListener('mousemove', function (e) {
            var t = Date.now();
            if (t - son < 40) return;
            son = t;
            gonder('m ' + nokta(c, e));
        });
        c.addEventListener('mousedown', function (e) { c.focus(); gonder('d ' + nokta(c, e) + ' ' + e.button); e.preventDefault(); });
        c.addEventListener('mouseup', function (e) { gonder('u ' + nokta(c, e) + ' ' + e.button); e.preventDefault(); });
        c.addEventListener('contextmenu', function (e) { e.preventDefault(); });
        c.addEventListener('wheel', function (e) { gonder('w ' + (e.deltaY < 0 ? 120 : -120)); e.preventDefault(); }, { passive: false });
        c.addEventListener('keydown', function (e) { if (d.denetim) { gonder('k ' + e.keyCode + ' 1'); e.preventDefault(); } });
        c.addEventListener('keyup', function (e) { if (d.denetim) { gonder('k ' + e.keyCode + ' 0'); e.preventDefault(); } });
    }

    return {
        baslat: function (tuval, bilet, ref, denetim) {
            var d = { tuval: tuval, ref: ref, denetim: denetim, sira: Promise.resolve(), bitti: false };
            tuval._uzak = d;
            dinle(d);
            baglan(d, bilet);
        },
        kip: function (tuval, denetim) { if (tuval && tuval._uzak) tuval._uzak.denetim = denetim; },
        tamEkran: function (tuval) {
            if (!tuval || !tuval.requestFullscreen) return;
            tuval.requestFullscreen().then(function () {
                if (navigator.keyboard && navigator.keyboard.lock) navigator.keyboard.lock().catch(function () { });
            }).catch(function () { });
        },
        durdur: function (tuval) {
            var d = tuval && tuval._uzak;
            if (!d) return;
            d.bitti = true;
            try { d.ws.close(); } catch (e) { }
        },
        downloadFile: function (ad, base64) { return window.mkIndir(ad, base64); }
    };
})();
