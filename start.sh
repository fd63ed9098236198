#!/usr/bin/env bash
# Starts the program with its stand-ins on this machine: the SQL Server stand-in (127.0.0.1:14330, data in
# data/sql), the mail stand-in (127.0.0.1:2525, messages in data/mail), the licence/authorization/AI stand-ins
# (http://127.0.0.1:5081) and the web app (http://127.0.0.1:5080). Ctrl+C stops them all.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
stubs/StandInServers/trust-cert.sh data/cert
dotnet build stubs/SqlServer -v q -nologo
dotnet build stubs/StandInServers -v q -nologo
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project stubs/SqlServer -- --port 14330 --data "$root/data/sql" --schema "$root/src/Database" &
dotnet run --no-build --project stubs/StandInServers -- --mail-port 2525 --http-port 5081 --mail-dir "$root/data/mail" --cert-dir "$root/data/cert" &
dotnet run --project src --urls http://127.0.0.1:5080
