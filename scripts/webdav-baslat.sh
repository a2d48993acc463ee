#!/usr/bin/env bash
# WebDAV paylaşımı (Debian apache2 + mod_dav): http://127.0.0.1:${MK_WEBDAV_PORT:-5123}/remote.php/dav/files/<kullanıcı>/
# (Nextcloud/ownCloud yol biçimi, WebDavIstemci böyle kurar). Kullanıcı mk, parola mk-dav; dosyalar /tmp/mk-webdav/<kullanıcı>/.
set -e
PORT="${MK_WEBDAV_PORT:-5123}"
DIZIN=/tmp/mk-webdav
if [ ! -x /usr/sbin/apache2 ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends apache2
fi
mkdir -p "$DIZIN/veri/mk" "$DIZIN/kilit" "$DIZIN/bos"
[ -f "$DIZIN/parolalar" ] || htpasswd -bc "$DIZIN/parolalar" mk mk-dav >/dev/null 2>&1
chown -R www-data:www-data "$DIZIN/veri" "$DIZIN/kilit"
M=/usr/lib/apache2/modules
cat > "$DIZIN/apache2.conf" <<CONF
ServerRoot /etc/apache2
ServerName 127.0.0.1
Listen 127.0.0.1:$PORT
PidFile $DIZIN/apache2.pid
ErrorLog $DIZIN/hata.log
User www-data
Group www-data
LoadModule mpm_event_module $M/mod_mpm_event.so
LoadModule authz_core_module $M/mod_authz_core.so
LoadModule authz_user_module $M/mod_authz_user.so
LoadModule authn_core_module $M/mod_authn_core.so
LoadModule authn_file_module $M/mod_authn_file.so
LoadModule auth_basic_module $M/mod_auth_basic.so
LoadModule alias_module $M/mod_alias.so
LoadModule dav_module $M/mod_dav.so
LoadModule dav_fs_module $M/mod_dav_fs.so
DavLockDB $DIZIN/kilit/DavLock
# Kök salt okunur boş bir DAV klasörü: yanlış adrese PROPFIND 404 alır (Nextcloud gibi).
DocumentRoot $DIZIN/bos
<Directory $DIZIN/bos>
  Dav On
  Require all granted
</Directory>
AliasMatch "^/remote\.php/dav/files/([^/]+)(/.*)?$" "$DIZIN/veri/\$1\$2"
<Directory $DIZIN/veri>
  Dav On
  AuthType Basic
  AuthName "MerkezKontrol WebDAV"
  AuthUserFile $DIZIN/parolalar
  Require valid-user
</Directory>
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  /usr/sbin/apache2 -f "$DIZIN/apache2.conf" -k start
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.5; done
fi
