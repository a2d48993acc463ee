// PWA service worker: yalnizca kurulabilirlik icin; istekleri yakalamaz, her sey dogrudan aga gider.
self.addEventListener('install', function () { self.skipWaiting(); });
self.addEventListener('activate', function (e) { e.waitUntil(self.clients.claim()); });
