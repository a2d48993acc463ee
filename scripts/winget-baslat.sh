#!/usr/bin/env bash
# winget/GitHub stand-in'i (stubs/winget): https://127.0.0.1:${MK_WINGET_PORT:-5094}. Kendinden imzalı sertifikası
# yalnızca burada, bu makinenin güven deposuna eklenir (testler ve elle denemeler için); ürün kodu ona güvenmez.
set -e
PORT="${MK_WINGET_PORT:-5094}"
DIZIN=/tmp/mk-winget
cd "$(dirname "$0")/.."
mkdir -p "$DIZIN"
if [ ! -f "$DIZIN/sertifika.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" \
    -keyout "$DIZIN/anahtar.pem" -out "$DIZIN/sertifika.pem" 2>/dev/null
fi
if ! cmp -s "$DIZIN/sertifika.pem" /usr/local/share/ca-certificates/mk-winget-stand-in.crt; then
  cp "$DIZIN/sertifika.pem" /usr/local/share/ca-certificates/mk-winget-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  (setsid /usr/bin/python3 stubs/winget/winget_stub.py "$PORT" "$DIZIN/sertifika.pem" "$DIZIN/anahtar.pem" >"$DIZIN/log" 2>&1 &)
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.5; done
fi
