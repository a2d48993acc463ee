#!/usr/bin/env bash
# Ağ işlerinin test eşleri (README "Stand-in'ler"): snmpd (127.0.0.1:161, scripts/ag-test/snmpd.conf; BRIDGE-MIB ve
# yazıcı satırları snmp-veri.txt'ten), sshd (127.0.0.1:22; "mkssh" düz kabuk, "mkcihaz" ağ cihazı kabuğu) ve vCenter
# stand-in'i (stubs/vcenter, https://127.0.0.1:18443). Çalışanı yeniden başlatmaz; yapılandırma dosyası her seferinde
# /tmp/mk-ag-test/running-config olarak yenilenir.
set -e
cd "$(dirname "$0")/.."
KAYNAK=scripts/ag-test LIB=/usr/local/lib/mk-ag-test GECICI=/tmp/mk-ag-test
for p in snmpd snmp openssh-server libpcap0.8; do dpkg -s "$p" >/dev/null 2>&1 || EKSIK="$EKSIK $p"; done
if [ -n "$EKSIK" ]; then apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $EKSIK; fi
mkdir -p "$LIB" "$GECICI" /run/sshd
cp "$KAYNAK"/cihaz-kabugu.sh "$KAYNAK"/snmp-pass.py "$KAYNAK"/snmp-veri.txt "$LIB"/
sed "s#@DIZIN@#$LIB#g" "$KAYNAK"/snmpd.conf > "$LIB"/snmpd.conf
cp "$KAYNAK"/running-config "$GECICI"/running-config
chmod 644 "$GECICI"/running-config

calisiyor() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

calisiyor "$LIB"/snmpd.pid || MIBS= /usr/sbin/snmpd -C -c "$LIB"/snmpd.conf -p "$LIB"/snmpd.pid -Lf "$GECICI"/snmpd.log -m "" >/dev/null 2>&1

id mkssh >/dev/null 2>&1 || useradd -m -s /bin/bash mkssh
id mkcihaz >/dev/null 2>&1 || useradd -M -d "$GECICI" -s "$LIB"/cihaz-kabugu.sh mkcihaz
usermod -s "$LIB"/cihaz-kabugu.sh mkcihaz >/dev/null 2>&1
printf 'mkssh:Ssh-Test-2026\nmkcihaz:Cihaz-Test-2026\n' | chpasswd
ssh-keygen -A >/dev/null
calisiyor /run/mk-ag-sshd.pid || /usr/sbin/sshd -f "$KAYNAK"/sshd_config

if [ ! -f "$GECICI"/vcenter.key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -keyout "$GECICI"/vcenter.key -out "$GECICI"/vcenter.crt >/dev/null 2>&1
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/18443) 2>/dev/null; then
  (setsid /usr/bin/python3 stubs/vcenter/vcenter.py 18443 "$GECICI"/vcenter.crt "$GECICI"/vcenter.key >"$GECICI"/vcenter.log 2>&1 &)
fi
for i in $(seq 1 20); do
  (exec 3<>/dev/tcp/127.0.0.1/18443) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break; sleep 0.5
done
