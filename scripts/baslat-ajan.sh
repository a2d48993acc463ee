#!/usr/bin/env bash
# MerkezKontrol ajanını (net48) Mono ile Xvfb içinde başlatır ve yerel sunucuya bağlar.
#   MK_SUNUCU        sunucu adresi (varsayılan http://127.0.0.1:5001)
#   MK_AJAN_ANAHTARI ajan anahtarı; verilmezse yönetici girişiyle kurulum betiğinden alınır
#   MK_ADMIN / MK_ADMIN_PAROLA  o giriş için (varsayılan admin / ilk parola)
set -euo pipefail
cd "$(dirname "$0")/.."
SUNUCU="${MK_SUNUCU:-http://127.0.0.1:5001}"

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-devel \
    libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil xvfb xauth
fi

dotnet build 001_MerkezKontrolAgentServices -f net48 -c Release -v q -nologo
CIKTI=001_MerkezKontrolAgentServices/bin/Release/net48

ANAHTAR="${MK_AJAN_ANAHTARI:-}"
if [ -z "$ANAHTAR" ]; then
  CEREZ=$(mktemp)
  curl -sf -c "$CEREZ" -H 'Content-Type: application/json' \
    -d "{\"username\":\"${MK_ADMIN:-admin}\",\"password\":\"${MK_ADMIN_PAROLA:-Ilk-Giris-2026}\"}" "$SUNUCU/api/Auth/login" >/dev/null
  ANAHTAR=$(curl -sf -b "$CEREZ" "$SUNUCU/api/Agents/install-script?serverUrl=$SUNUCU" | sed -n "s/.*\$AgentSecret = '\([^']*\)'.*/\1/p" | head -1)
  rm -f "$CEREZ"
fi
[ -n "$ANAHTAR" ] || { echo "Ajan anahtarı alınamadı (MK_AJAN_ANAHTARI verin)" >&2; exit 1; }

python3 - "$CIKTI/appsettings.json" "$SUNUCU" "$ANAHTAR" <<'PY'
import json, sys
yol, url, anahtar = sys.argv[1:4]
a = json.load(open(yol, encoding="utf-8"))
a["Agent"].update(ServerUrl=url, Secret=anahtar)
json.dump(a, open(yol, "w", encoding="utf-8"), indent=2, ensure_ascii=False)
PY

echo "Ajan başlıyor: $SUNUCU (günlük: $CIKTI/MerkezKontrol.Agent.log)"
cd "$CIKTI"
exec xvfb-run -a -s "-screen 0 1280x800x24" mono MerkezKontrol.Agent.exe
