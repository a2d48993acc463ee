#!/usr/bin/env python3
"""Stand-in for the product's version server (GuncellemeDenetimAdresi, default talvirio.com.tr/surum.json).

It is not the real provider and holds no signing key: /surum.json wraps, in the TALVIRIO-SURUM1 envelope, the
release list it builds from the installers in its data folder (veri/, one file per release named
<ad>_<surum>.exe|zip, notes in <file>.txt), with each file's size and SHA-256 computed at request time; the
"imza" field stays empty, so the product refuses the list for want of a key. /dosya/<ad> serves an installer.
Run: python3 surum_sunucusu.py [port] [data folder]   (default 5122 and veri/ beside this file, bound to 127.0.0.1)
"""
import base64
import hashlib
import json
import os
import re
import sys
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5122
VERI = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "veri")
AD = re.compile(r"^[A-Za-z0-9.-]+_(\d+(?:\.\d+){1,3})\.(exe|zip)$", re.I)


def surumler():
    liste = []
    for ad in sorted(os.listdir(VERI)):
        m = AD.match(ad)
        if not m:
            continue
        yol = os.path.join(VERI, ad)
        with open(yol, "rb") as f:
            sha = hashlib.sha256(f.read()).hexdigest()
        notlar = open(yol + ".txt", encoding="utf-8").read() if os.path.exists(yol + ".txt") else ""
        liste.append({
            "surum": m.group(1),
            "tarih": date.fromtimestamp(os.path.getmtime(yol)).isoformat(),
            "notlar": notlar,
            "kritik": False,
            "indir": {"dosya": ad, "boyut": os.path.getsize(yol), "sha256": sha,
                      "adresler": [f"http://127.0.0.1:{PORT}/dosya/{ad}"]},
        })
    liste.sort(key=lambda s: [int(p) for p in s["surum"].split(".")], reverse=True)
    return liste


class Isleyici(BaseHTTPRequestHandler):
    def _yanit(self, kod, veri, tur):
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)

    def do_GET(self):
        yol = unquote(urlparse(self.path).path)
        if yol.endswith("/surum.json"):
            liste = surumler()
            payload = {"urunKodu": "MerkezKontrol", "sonSurum": liste[0]["surum"] if liste else "", "surumler": liste}
            zarf = {"format": "TALVIRIO-SURUM1",
                    "payload": base64.b64encode(json.dumps(payload, ensure_ascii=False).encode("utf-8")).decode(),
                    "imza": ""}
            self._yanit(200, json.dumps(zarf).encode(), "application/json")
        elif yol.startswith("/dosya/") and AD.match(os.path.basename(yol)) and os.path.exists(os.path.join(VERI, os.path.basename(yol))):
            with open(os.path.join(VERI, os.path.basename(yol)), "rb") as f:
                self._yanit(200, f.read(), "application/octet-stream")
        else:
            self._yanit(404, b"{}", "application/json")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Isleyici).serve_forever()
