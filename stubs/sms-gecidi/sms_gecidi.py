#!/usr/bin/env python3
"""Stand-in for the SMS gateway that SmsServisi posts to (setting SmsApiUrl).

It is not a real operator: it sends nothing to a phone. It checks the account (userName) and key (pass)
against hesaplar.json beside this file, checks each number (10 digits, starting with 5), and appends every
request it received, with its answer, as one JSON line to $MK_SMS_KAYIT (default /tmp/mk-sms/istekler.jsonl).
Run: python3 sms_gecidi.py [port]   (default 5097, bound to 127.0.0.1)
"""
import json
import os
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HESAPLAR = os.path.join(os.path.dirname(os.path.abspath(__file__)), "hesaplar.json")
KAYIT = os.environ.get("MK_SMS_KAYIT", "/tmp/mk-sms/istekler.jsonl")


def yanitla(govde):
    """(HTTP kodu, yanıt) — isteğin kendisinden hesaplanır."""
    with open(HESAPLAR, encoding="utf-8") as f:
        hesaplar = json.load(f)
    if not isinstance(govde, dict):
        return 400, {"hata": "Geçersiz istek gövdesi (JSON nesnesi bekleniyor)."}
    if hesaplar.get(govde.get("userName") or "") != govde.get("pass"):
        return 401, {"hata": "Kullanıcı adı ya da API anahtarı hatalı."}
    mesaj = govde.get("msg") or ""
    numaralar = govde.get("numbers") or []
    if not mesaj:
        return 400, {"hata": "Mesaj metni boş."}
    hatali = [n for n in numaralar if not re.fullmatch(r"5\d{9}", str(n))]
    if not numaralar or hatali:
        return 400, {"hata": "Geçersiz numara: " + ", ".join(map(str, hatali or ["(yok)"]))}
    return 200, {"durum": "OK", "adet": len(numaralar), "gonderen": govde.get("sender") or ""}


class Isleyici(BaseHTTPRequestHandler):
    def do_POST(self):
        ham = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        try:
            govde = json.loads(ham)
        except ValueError:
            govde = None
        kod, cevap = yanitla(govde)
        os.makedirs(os.path.dirname(KAYIT), exist_ok=True)
        with open(KAYIT, "a", encoding="utf-8") as f:
            f.write(json.dumps({"zaman": time.time(), "yol": self.path, "istek": govde if govde is not None else ham,
                                "kod": kod, "yanit": cevap}, ensure_ascii=False) + "\n")
        veri = json.dumps(cevap, ensure_ascii=False).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5097
    ThreadingHTTPServer(("127.0.0.1", port), Isleyici).serve_forever()
