#!/bin/bash
# Test SSH kullanıcısı "mkcihaz"ın kabuğu (scripts/ag-test-baslat.sh kurar): bir ağ cihazı gibi "mk-switch#"
# istemiyle komut alır; "show running-config" yapılandırma dosyasını (/tmp/mk-ag-test/running-config) basar.
# "reboot" ve "shutdown -h now" yalnızca alındığını yazar, makineyi hiçbir zaman yeniden başlatmaz.
YAPILANDIRMA=/tmp/mk-ag-test/running-config
yanitla() {
  case "$1" in
    "show running-config") cat "$YAPILANDIRMA" ;;
    "reboot"|"shutdown -h now") echo "Komut alindi: $1 (test cihazi, yeniden baslatilmaz)" ;;
    "") ;;
    *) echo "% Invalid input detected: $1"; return 1 ;;
  esac
}
if [ "$1" = "-c" ]; then yanitla "$2"; exit $?; fi
echo "MK test anahtari"
while printf 'mk-switch# ' && IFS= read -r satir; do
  satir="${satir%$'\r'}"
  [ "$satir" = "exit" ] && break
  yanitla "$satir"
done
