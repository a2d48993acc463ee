#!/usr/bin/env bash
# Lisans/kayıt sunucusu yerine geçen, her isteği reddeden stand-in (stubs/lisans-sunucusu): http://127.0.0.1:5099
set -e
cd "$(dirname "$0")/.."
if ! curl -s -o /dev/null http://127.0.0.1:5099/api/lisans/durum; then
  (setsid python3 stubs/lisans-sunucusu/lisans_sunucusu.py 5099 >/dev/null 2>&1 &)
  for i in $(seq 1 20); do curl -s -o /dev/null http://127.0.0.1:5099/api/lisans/durum && break; sleep 0.5; done
fi
