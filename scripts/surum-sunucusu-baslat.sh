#!/usr/bin/env bash
# Ürünün sürüm sunucusu yerine geçen stand-in (stubs/surum-sunucusu): http://127.0.0.1:${MK_SURUM_PORT:-5122}/surum.json
set -e
cd "$(dirname "$0")/.."
PORT="${MK_SURUM_PORT:-5122}"
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  (setsid python3 stubs/surum-sunucusu/surum_sunucusu.py "$PORT" >/tmp/mk-surum-sunucusu.log 2>&1 &)
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.5; done
fi
