// Uzak ekran betigi. Goruntuleyici (ekran akisi, girdi) RemoteTab ile gelir; simdilik yalnizca indirme.
window.remoteControl = {
    downloadFile: function (ad, base64) { return window.mkIndir(ad, base64); }
};
