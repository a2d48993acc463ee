#!/usr/bin/env bash
# Yerel SMTP sunucusu (Debian python3-aiosmtpd): 127.0.0.1:2525, gelen postalar Maildir olarak $MK_POSTA_DIZINI (/tmp/mk-posta).
set -e
DIZIN="${MK_POSTA_DIZINI:-/tmp/mk-posta}"
if ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends python3-aiosmtpd
fi
mkdir -p "$DIZIN"/{cur,new,tmp}
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
  (setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$DIZIN" >/tmp/mk-posta.log 2>&1 &)
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.5; done
fi
