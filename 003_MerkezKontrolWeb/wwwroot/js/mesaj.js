// Onay/soru pencereleri ve bildirimler (SweetAlert2). C#: mkMesaj.onay/sor/hata/basari/bilgiToast/uyari.
window.mkMesaj = (function () {
    var toast = function (icon, text) {
        Swal.fire({ toast: true, position: 'top-end', icon: icon, text: text, showConfirmButton: false,
            timer: icon === 'error' ? 6000 : 3500, timerProgressBar: true });
    };
    return {
        // (baslik, html, onayYazisi?, tehlikeli?, vazgecYazisi?) -> bool
        onay: function (title, html, okText, danger, cancelText) {
            return Swal.fire({ title: title, html: html || '', icon: danger ? 'warning' : 'question', showCancelButton: true,
                confirmButtonText: okText || 'Tamam', cancelButtonText: cancelText || 'İptal', reverseButtons: true, focusCancel: !!danger,
                confirmButtonColor: danger ? '#dc2626' : '#3b82f6' }).then(function (r) { return !!r.isConfirmed; });
        },
        // (baslik, etiket, varsayilan, onayYazisi) -> string | null
        sor: function (title, label, value, okText) {
            return Swal.fire({ title: title, input: 'text', inputLabel: label || '', inputValue: value || '', showCancelButton: true,
                confirmButtonText: okText || 'Tamam', cancelButtonText: 'İptal',
                inputValidator: function (v) { return v && v.trim() ? null : 'Boş bırakılamaz'; } })
                .then(function (r) { return r.isConfirmed ? String(r.value).trim() : null; });
        },
        hata: function (t) { toast('error', t); },
        basari: function (t) { toast('success', t); },
        bilgiToast: function (t) { toast('info', t); },
        uyari: function (t) { toast('warning', t); }
    };
})();
