#!/usr/bin/env python3
"""Stand-in for the winget catalogue hosts (YamaKatalog:DizinAdresi, :ManifestKok, :ApiKok) and the
installer download host. Not the real services: it serves what its data folder (veri/) holds, on https.

  GET /cache/source2.msix        zip with Public/index.db (SQLite: packages, norm_names2, norm_publishers2),
                                 built from every manifest under veri/manifests (latest version per package)
  GET /raw/manifests/...         manifest files as stored; "{KOK}" in them becomes this server's address
  GET /api/contents/manifests/.. directory listing as JSON [{"name","type"}], like the contents API
  GET /kurulum/<file>            installer files from veri/kurulum
Run: python3 winget_stub.py <port> <cert.pem> <key.pem>   (bound to 127.0.0.1)
"""
import io
import json
import os
import re
import sqlite3
import ssl
import sys
import tempfile
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

VERI = os.path.join(os.path.dirname(os.path.abspath(__file__)), "veri")


def alanlar(metin):
    """Top-level 'Key: value' scalars of a manifest."""
    return {m.group(1): m.group(2).strip().strip("'\"") for m in re.finditer(r"^([A-Za-z]+):[ \t]*(\S.*)$", metin, re.M)}


def surum_anahtari(s):
    return [int(p) if p.isdigit() else p for p in re.split(r"[.\-]", s)]


def dizin_msix():
    paketler = {}
    for kok, _, dosyalar in os.walk(os.path.join(VERI, "manifests")):
        for d in dosyalar:
            if not d.endswith(".yaml") or ".installer." in d or ".locale." in d:
                continue
            a = alanlar(open(os.path.join(kok, d), encoding="utf-8").read())
            pid, surum = a.get("PackageIdentifier"), a.get("PackageVersion")
            if not pid or not surum:
                continue
            onceki = paketler.get(pid)
            if onceki is None or surum_anahtari(surum) > surum_anahtari(onceki["PackageVersion"]):
                paketler[pid] = a
    with tempfile.TemporaryDirectory() as gecici:
        yol = os.path.join(gecici, "index.db")
        db = sqlite3.connect(yol)
        db.execute("CREATE TABLE packages (id TEXT, name TEXT, latest_version TEXT)")
        db.execute("CREATE TABLE norm_names2 (norm_name TEXT, package INTEGER)")
        db.execute("CREATE TABLE norm_publishers2 (norm_publisher TEXT, package INTEGER)")
        for pid, a in sorted(paketler.items()):
            sira = db.execute("INSERT INTO packages VALUES (?,?,?)",
                              (pid, a.get("PackageName", pid), a["PackageVersion"])).lastrowid
            db.execute("INSERT INTO norm_names2 VALUES (?,?)", (a.get("PackageName", pid).lower(), sira))
            db.execute("INSERT INTO norm_publishers2 VALUES (?,?)", (a.get("Publisher", "").lower(), sira))
        db.commit()
        db.close()
        tampon = io.BytesIO()
        with zipfile.ZipFile(tampon, "w", zipfile.ZIP_DEFLATED) as z:
            z.write(yol, "Public/index.db")
        return tampon.getvalue()


class Isleyici(BaseHTTPRequestHandler):
    def _yanit(self, kod, veri, tur="application/octet-stream"):
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)

    def _dosya(self, taban, goreli):
        yol = os.path.realpath(os.path.join(taban, goreli))
        if not yol.startswith(os.path.realpath(taban) + os.sep):
            return None
        return yol

    def do_GET(self):
        yol = unquote(urlparse(self.path).path)
        kok = "https://%s:%d/" % self.server.server_address[:2]
        if yol == "/cache/source2.msix":
            return self._yanit(200, dizin_msix())
        if yol.startswith("/raw/"):
            f = self._dosya(VERI, yol[len("/raw/"):])
            if f and os.path.isfile(f):
                return self._yanit(200, open(f, encoding="utf-8").read().replace("{KOK}", kok).encode("utf-8"),
                                   "text/plain; charset=utf-8")
        elif yol.startswith("/api/contents/"):
            f = self._dosya(VERI, yol[len("/api/contents/"):].rstrip("/"))
            if f and os.path.isdir(f):
                liste = [{"name": n, "type": "dir" if os.path.isdir(os.path.join(f, n)) else "file"}
                         for n in sorted(os.listdir(f))]
                return self._yanit(200, json.dumps(liste).encode("utf-8"), "application/json")
        elif yol.startswith("/kurulum/"):
            f = self._dosya(os.path.join(VERI, "kurulum"), yol[len("/kurulum/"):])
            if f and os.path.isfile(f):
                return self._yanit(200, open(f, "rb").read())
        self._yanit(404, b'{"message":"Not Found"}', "application/json")

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    port, sertifika, anahtar = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    sunucu = ThreadingHTTPServer(("127.0.0.1", port), Isleyici)
    bag = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    bag.load_cert_chain(sertifika, anahtar)
    sunucu.socket = bag.wrap_socket(sunucu.socket, server_side=True)
    sunucu.serve_forever()
