#!/usr/bin/env bash
# Sunucuyu başlatır: önce MariaDB'yi ve lisans sunucusu yerine geçen yerel stand-in'i, sonra http://127.0.0.1:5001.
set -e
cd "$(dirname "$0")/.."
bash scripts/mariadb-baslat.sh
bash scripts/lisans-sunucusu-baslat.sh
export ConnectionStrings__DefaultConnection="${ConnectionStrings__DefaultConnection:-Server=127.0.0.1;Port=3306;Database=merkezkontrol;User=mk;Password=mk;}"
exec dotnet run --project 002_MerkezKontrolServer/MerkezKontrol.Server.csproj
