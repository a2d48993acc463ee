#!/usr/bin/env bash
# Dell garanti API'si yerine geçen yerel stand-in (stubs/dell-garanti): 127.0.0.1:5098.
cd "$(dirname "$0")/.."
if ! (exec 3<>/dev/tcp/127.0.0.1/5098) 2>/dev/null; then
  (setsid python3 stubs/dell-garanti/dell_garanti.py 5098 >/tmp/mk-dell.log 2>&1 &)
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/5098) 2>/dev/null && break; sleep 0.5; done
fi
