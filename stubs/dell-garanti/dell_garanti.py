#!/usr/bin/env python3
"""Stand-in for the Dell warranty API (DellGarantiSaglayici: settings GarantiDellTokenAdresi, GarantiDellApiAdresi).

It is not Dell's service. POST /auth/oauth/v2/token gives a bearer token for the client_credentials grant when
client_id/client_secret match a client in varliklar.json; GET /PROD/sbil/eapi/v5/asset-entitlements?servicetags=A,B
answers, for a valid token, one asset per tag with the entitlements that varliklar.json lists for it (none = invalid).
Run: python3 dell_garanti.py [port] [data file]   (default 5098, varliklar.json beside this file; bound to 127.0.0.1)
"""
import json
import os
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

VERI = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "varliklar.json")
SURE = 3600
TOKENLAR = {}


def veri():
    with open(VERI, encoding="utf-8") as f:
        return json.load(f)


class Isleyici(BaseHTTPRequestHandler):
    def _yanit(self, kod, govde):
        b = json.dumps(govde, ensure_ascii=False).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def do_POST(self):
        if not urlparse(self.path).path.endswith("/oauth/v2/token"):
            return self._yanit(404, {"error": "not_found"})
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8"))
        al = lambda k: (form.get(k) or [""])[0]
        if al("grant_type") != "client_credentials":
            return self._yanit(400, {"error": "unsupported_grant_type"})
        if veri().get("istemciler", {}).get(al("client_id")) != al("client_secret") or not al("client_id"):
            return self._yanit(401, {"error": "invalid_client"})
        token = secrets.token_hex(16)
        TOKENLAR[token] = time.time() + SURE
        self._yanit(200, {"access_token": token, "token_type": "Bearer", "expires_in": SURE})

    def do_GET(self):
        u = urlparse(self.path)
        if not u.path.endswith("/asset-entitlements"):
            return self._yanit(404, {"error": "not_found"})
        token = self.headers.get("Authorization", "").removeprefix("Bearer ").strip()
        if TOKENLAR.get(token, 0) < time.time():
            return self._yanit(401, {"error": "invalid_token"})
        varliklar = veri().get("varliklar", {})
        etiketler = [t.strip().upper() for t in ",".join(parse_qs(u.query).get("servicetags", [])).split(",") if t.strip()]
        if not etiketler:
            return self._yanit(400, {"error": "servicetags required"})
        self._yanit(200, [{"serviceTag": t, "invalid": t not in varliklar, "entitlements": varliklar.get(t, [])} for t in etiketler])

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 5098), Isleyici).serve_forever()
