#!/usr/bin/env bash
# Sunucuyu başlatır: önce MariaDB'yi ve lisans sunucusu yerine geçen yerel stand-in'i, sonra http://127.0.0.1:5001.
# Sunucunun dağıttığı ajan (ikili dosyalarının yanında AgentInstaller/MerkezKontrol.Agent.exe) yoksa önce onu
# Windows için yayımlar: net10.0-windows, win-x64, çalışma zamanını içinde taşıyan tek dosya.
set -e
cd "$(dirname "$0")/.."
bash scripts/mariadb-baslat.sh
bash scripts/lisans-sunucusu-baslat.sh
AJAN=002_MerkezKontrolServer/bin/Debug/net10.0/AgentInstaller/MerkezKontrol.Agent.exe
if [ ! -f "$AJAN" ]; then
  dotnet publish 001_MerkezKontrolAgentServices/MerkezKontrol.Agent.csproj -f net10.0-windows -r win-x64 --self-contained \
    -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true -o 001_MerkezKontrolAgentServices/bin/yayin -v q -nologo
  mkdir -p "$(dirname "$AJAN")"
  cp 001_MerkezKontrolAgentServices/bin/yayin/MerkezKontrol.Agent.exe "$AJAN"
fi
export ConnectionStrings__DefaultConnection="${ConnectionStrings__DefaultConnection:-Server=127.0.0.1;Port=3306;Database=merkezkontrol;User=mk;Password=mk;}"
exec dotnet run --project 002_MerkezKontrolServer/MerkezKontrol.Server.csproj
