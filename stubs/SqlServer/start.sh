#!/usr/bin/env bash
# Starts the SQL Server stand-in (Program.cs) with config.json, or with the config file given.
# It first makes a self-signed certificate for localhost and trusts it for Mono, and makes the
# registry key under which the commerce software keeps its database connections.
set -e
config=$(realpath "${1:-$(dirname "$0")/config.json}")
cd "$(dirname "$0")"
if [ ! -f cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout key.pem -out cert.pem 2>/dev/null
    cert-sync --user cert.pem >/dev/null
fi
mkdir -p "$HOME/.mono/registry/CurrentUser/software/arionsoftware/commerce/database"
[ -f bin/Debug/net10.0/SqlServer.dll ] || dotnet build -v q --nologo SqlServer.csproj >/dev/null
exec dotnet bin/Debug/net10.0/SqlServer.dll "$config"
