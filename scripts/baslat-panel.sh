#!/usr/bin/env bash
# Web panelini http://127.0.0.1:5000 üzerinde başlatır (sunucu http://127.0.0.1:5001 üzerinde çalışıyor olmalı).
set -e
cd "$(dirname "$0")/.."
exec dotnet run --project 003_MerkezKontrolWeb/MerkezKontrol.Web.csproj
