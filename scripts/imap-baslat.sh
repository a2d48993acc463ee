#!/usr/bin/env bash
# Yerel IMAP posta kutusu (Debian dovecot-imapd): 127.0.0.1:143, TLS yok (TalepMailSsl=false), düz parola.
# Kullanıcı "talep", parola "talep"; postalar $MK_IMAP_DIZINI (/tmp/mk-imap) altında Maildir olarak durur.
set -e
DIZIN="${MK_IMAP_DIZINI:-/tmp/mk-imap}"
if ! command -v dovecot >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends dovecot-imapd
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null; then
  mkdir -p "$DIZIN"/posta "$DIZIN"/calisma
  chown nobody:nogroup "$DIZIN"/posta
  echo 'talep:{PLAIN}talep' > "$DIZIN"/kullanicilar
  cat > "$DIZIN"/dovecot.conf <<KONF
protocols = imap
listen = 127.0.0.1
base_dir = $DIZIN/calisma
state_dir = $DIZIN/calisma
log_path = $DIZIN/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:$DIZIN/posta/%u
passdb {
  driver = passwd-file
  args = $DIZIN/kullanicilar
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIZIN/posta/%u
}
KONF
  dovecot -c "$DIZIN"/dovecot.conf
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && break; sleep 0.3; done
fi
