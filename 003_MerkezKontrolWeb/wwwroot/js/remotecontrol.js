// Uzak ekran: /ekran-akisi WebSocket'inden gelen kareleri <canvas>'a cizer, denetim kipinde fare/klavye/dokunma
// olaylarini .NET'e (JSInvokable Girdi(string json)) iletir. Akis kapaninca AkisKapandi() cagrilir.
// Kare: ya duz JPEG (FF D8 ile baslar) ya da KarePaketi (kucuk sonlu):
//   byte tur (1 tam kare, 2 karolar), uint16 genislik, uint16 yukseklik, uint16 adet,
//   adet x { uint16 x, uint16 y, uint16 g, uint16 h, int32 uzunluk, uzunluk bayt JPEG }.
window.remoteControl = (function () {
    var bayt = function (v) {
        if (v instanceof ArrayBuffer) return new Uint8Array(v);
        if (v instanceof Uint8Array) return v;
        var s = atob(v), b = new Uint8Array(s.length);
        for (var i = 0; i < s.length; i++) b[i] = s.charCodeAt(i);
        return b;
    };
    var jpeg = function (b) { return createImageBitmap(new Blob([b], { type: 'image/jpeg' })); };
    var boyutla = function (c, w, h) { if (c.width !== w || c.height !== h) { c.width = w; c.height = h; } };
    var karolar = function (c, b) {
        var v = new DataView(b.buffer, b.byteOffset, b.byteLength), w = v.getUint16(1, true), h = v.getUint16(3, true);
        var n = v.getUint16(5, true), o = 7, parcalar = [];
        for (var i = 0; i < n; i++) {
            var x = v.getUint16(o, true), y = v.getUint16(o + 2, true), u = v.getInt32(o + 8, true);
            parcalar.push({ x: x, y: y, veri: b.subarray(o + 12, o + 12 + u) });
            o += 12 + u;
        }
        return Promise.all(parcalar.map(function (p) { return jpeg(p.veri); })).then(function (resimler) {
            boyutla(c, w, h);
            var ctx = c.getContext('2d');
            resimler.forEach(function (r, i) { ctx.drawImage(r, parcalar[i].x, parcalar[i].y); r.close(); });
        });
    };
    // Kareler sirayla cizilir; gec kalan kareler birikmez, en son gelen bekler.
    var ciz = function (c, veri) {
        var b = bayt(veri), d = c.mkUzak || (c.mkUzak = {});
        var isle = function (b) {
            if (b.length > 1 && b[0] === 0xFF && b[1] === 0xD8)
                return jpeg(b).then(function (r) { boyutla(c, r.width, r.height); c.getContext('2d').drawImage(r, 0, 0); r.close(); });
            return b.length >= 7 ? karolar(c, b) : Promise.resolve();
        };
        d.kuyruk = (d.kuyruk || Promise.resolve()).then(function () { return isle(b); }).catch(function (e) { console.warn('Kare çizilemedi', e); });
        return d.kuyruk;
    };

    var konum = function (c, cx, cy) {
        var r = c.getBoundingClientRect();
        return { x: Math.round((cx - r.left) * c.width / (r.width || 1)), y: Math.round((cy - r.top) * c.height / (r.height || 1)) };
    };
    var bagla = function (c) {
        var d = c.mkUzak, basili = {}, hareket = null, bekleyenV = null;
        var gonder = function (o) { if (!d.saltIzleme && d.ref) d.ref.invokeMethodAsync('Girdi', JSON.stringify(o)).catch(function () { }); };
        var fare = function (tur, e, dugme) { var p = konum(c, e.clientX, e.clientY); gonder({ tur: tur, x: p.x, y: p.y, dugme: dugme || 0 }); };
        var tus = function (tur, e) {
            return { tur: tur, tus: e.key, kod: e.code, tusKodu: e.keyCode, ctrl: e.ctrlKey, alt: e.altKey, shift: e.shiftKey, meta: e.metaKey };
        };
        var h = {
            mousemove: function (e) {
                if (hareket) { hareket = e; return; }
                hareket = e;
                requestAnimationFrame(function () { fare('fareHareket', hareket); hareket = null; });
            },
            mousedown: function (e) { c.focus(); e.preventDefault(); fare('fareBas', e, e.button); },
            mouseup: function (e) { e.preventDefault(); fare('fareBirak', e, e.button); },
            contextmenu: function (e) { e.preventDefault(); },
            wheel: function (e) {
                if (d.saltIzleme) return;
                e.preventDefault();
                var p = konum(c, e.clientX, e.clientY);
                gonder({ tur: 'teker', x: p.x, y: p.y, delta: e.deltaY < 0 ? 120 : -120 });
            },
            keydown: function (e) {
                if (d.saltIzleme) return;
                basili[e.code] = e;
                // Ctrl+V: once yerel pano 'paste' ile gonderilir, sonra tus; pano bossa 150 ms sonra tus yine gider.
                if ((e.ctrlKey || e.metaKey) && e.code === 'KeyV') {
                    bekleyenV = tus('tusBas', e);
                    setTimeout(function () { if (bekleyenV) { gonder(bekleyenV); bekleyenV = null; } }, 150);
                    return;
                }
                e.preventDefault();
                gonder(tus('tusBas', e));
            },
            keyup: function (e) {
                if (d.saltIzleme) return;
                delete basili[e.code];
                e.preventDefault();
                gonder(tus('tusBirak', e));
            },
            paste: function (e) {
                if (d.saltIzleme) return;
                var m = e.clipboardData && e.clipboardData.getData('text');
                e.preventDefault();
                if (m) gonder({ tur: 'pano', metin: m });
                if (bekleyenV) { gonder(bekleyenV); bekleyenV = null; }
            },
            blur: function () {
                Object.keys(basili).forEach(function (k) { gonder(tus('tusBirak', basili[k])); });
                basili = {};
            },
            touchstart: function (e) {
                if (d.saltIzleme) return;
                e.preventDefault();
                var t = e.touches[0];
                if (e.touches.length === 2) { fare('fareBas', t, 2); fare('fareBirak', t, 2); d.dokunma = null; return; }
                d.dokunma = t;
                fare('fareHareket', t); fare('fareBas', t, 0);
            },
            touchmove: function (e) { if (d.dokunma && e.touches.length === 1) { e.preventDefault(); d.dokunma = e.touches[0]; fare('fareHareket', d.dokunma); } },
            touchend: function (e) { if (d.dokunma) { e.preventDefault(); fare('fareBirak', d.dokunma, 0); d.dokunma = null; } }
        };
        if (!c.hasAttribute('tabindex')) c.setAttribute('tabindex', '0');
        Object.keys(h).forEach(function (k) { c.addEventListener(k, h[k], { passive: false }); });
        d.coz = function () { Object.keys(h).forEach(function (k) { c.removeEventListener(k, h[k]); }); };
    };
    var ayir = function (c) {
        var d = c && c.mkUzak;
        if (!d) return;
        if (d.soket) { d.soket.onclose = null; try { d.soket.close(); } catch (e) { } }
        if (d.coz) d.coz();
        c.mkUzak = null;
    };

    return {
        // (canvas, "ekran-akisi?b=<bilet>", DotNetObjectReference, saltIzleme)
        baslat: function (c, adres, ref, saltIzleme) {
            ayir(c);
            var d = c.mkUzak = { ref: ref, saltIzleme: !!saltIzleme };
            bagla(c);
            var u = new URL(adres, document.baseURI);
            u.protocol = u.protocol === 'https:' ? 'wss:' : 'ws:';
            var s = d.soket = new WebSocket(u.href);
            s.binaryType = 'arraybuffer';
            s.onmessage = function (m) { if (m.data instanceof ArrayBuffer) ciz(c, m.data); };
            s.onclose = function () { if (c.mkUzak === d && ref) ref.invokeMethodAsync('AkisKapandi').catch(function () { }); };
        },
        durdur: ayir,
        kip: function (c, saltIzleme) { if (c && c.mkUzak) c.mkUzak.saltIzleme = !!saltIzleme; },
        // Devre uzerinden gelen kare (base64 ya da bayt dizisi).
        ciz: function (c, veri) { return ciz(c, veri); },
        odakla: function (c) { if (c) c.focus(); },
        tamEkran: function (el) {
            if (document.fullscreenElement) return document.exitFullscreen();
            return el.requestFullscreen().then(function () {
                // Chrome/Edge: Alt+Tab, Win, Esc gibi tuslar da yakalanir (guvenli baglam gerekir).
                if (navigator.keyboard && navigator.keyboard.lock) return navigator.keyboard.lock().catch(function () { });
            });
        },
        panoyaYaz: function (metin) { return window.clipboardHelper.writeText(metin); },
        downloadFile: function (ad, base64) { return window.mkIndir(ad, base64, 'application/octet-stream'); }
    };
})();
