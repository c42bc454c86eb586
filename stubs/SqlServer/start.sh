#!/usr/bin/env bash
# Starts the SQL Server stand-in (Program.cs) with config.json, or with the config file given.
# It first makes, once for this user, a self-signed certificate for localhost, and trusts it for
# Mono; and it makes the registry key under which the commerce software keeps its database
# connections.
set -e
here=$(cd "$(dirname "$0")" && pwd)
config=$(realpath "${1:-$here/config.json}")
certs="$HOME/.config/sqlserver-standin"
mkdir -p "$certs" "$HOME/.mono/registry/CurrentUser/software/arionsoftware/commerce/database"
cd "$certs"
if [ ! -f cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout key.pem -out cert.pem 2>/dev/null
fi
cert-sync --user cert.pem >/dev/null
[ -f "$here/bin/Debug/net10.0/SqlServer.dll" ] || dotnet build -v q --nologo "$here/SqlServer.csproj" >/dev/null
exec dotnet "$here/bin/Debug/net10.0/SqlServer.dll" "$config"
