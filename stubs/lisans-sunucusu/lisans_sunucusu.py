#!/usr/bin/env python3
"""Stand-in for the product's licence/registration server (Lisans:KayitAdresi, Lisans:DogrulamaAdresi).

It is not the real provider: it always refuses. Demo applications and activations answer basarili=false,
a licence status query answers "Bulunamadi", and no licence file is ever served.
Run: python3 lisans_sunucusu.py [port]   (default 5099, bound to 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

RET = "Bu kurulum lisans sağlayıcıya kayıtlı değil; başvuru ve etkinleştirme kabul edilmedi."


class Isleyici(BaseHTTPRequestHandler):
    def _yanit(self, kod, govde, tur="application/json; charset=utf-8"):
        veri = (json.dumps(govde, ensure_ascii=False) if tur.startswith("application/json") else govde).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)

    def do_GET(self):
        yol = urlparse(self.path).path.rstrip("/")
        if yol.endswith("/api/lisans/durum"):
            self._yanit(200, {"durum": "Bulunamadi"})
        elif yol.endswith("/api/lisans/dosya"):
            self._yanit(404, {"mesaj": RET})
        elif yol.startswith("/demo"):
            self._yanit(200, f"<html><body><p>{RET}</p></body></html>", "text/html; charset=utf-8")
        else:
            self._yanit(404, {"mesaj": RET})

    def do_POST(self):
        uzunluk = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(uzunluk)
        self._yanit(200, {"basarili": False, "mesaj": RET})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5099
    ThreadingHTTPServer(("127.0.0.1", port), Isleyici).serve_forever()
