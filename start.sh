#!/usr/bin/env bash
# Builds the gateway and the API stand-in, starts the stand-in on https://localhost:$API_PORT,
# points a copy of the gateway's output (.run/gateway) at it, writes instance demo's settings.json
# if absent, and runs `--service --instance demo` in the foreground (Ctrl+C stops them all).
# --database also starts the SQL Server stand-in on 127.0.0.1:$SQL_PORT with its seed and sets
# demo's connection string to it (database mode); without it the connection string is emptied.
# Environment: API_PORT (5443), API_TOKEN (demo-token), API_MIN_VERSION (1.0), SQL_PORT (14330).
set -euo pipefail
cd "$(dirname "$0")"
API_PORT=${API_PORT:-5443}
API_TOKEN=${API_TOKEN:-demo-token}
SQL_PORT=${SQL_PORT:-14330}
CONNECTION_STRING=""

dotnet build PrescriptionGateway.slnx -c Release -f net10.0 -v q -nologo
bash stubs/make-cert.sh
export SSL_CERT_FILE=$PWD/.run/ca-bundle.pem

dotnet stubs/ApiStandIn/bin/Release/net10.0/ApiStandIn.dll --urls "https://127.0.0.1:$API_PORT" \
  --Token="$API_TOKEN" --MinVersion="${API_MIN_VERSION:-1.0}" \
  --Kestrel:Certificates:Default:Path=.run/cert.pem --Kestrel:Certificates:Default:KeyPath=.run/key.pem &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ "${1:-}" = "--database" ]; then
  dotnet stubs/SqlServerStandIn/bin/Release/net10.0/SqlServerStandIn.dll "$SQL_PORT" stubs/SqlServerStandIn/seed.sql &
  CONNECTION_STRING="Server=127.0.0.1,$SQL_PORT;Database=praxis;User Id=sa;Password=demo;Encrypt=False"
fi

rm -rf .run/gateway
cp -r src/bin/Release/net10.0 .run/gateway
python3 - "$API_PORT" "$API_TOKEN" "$CONNECTION_STRING" <<'PY'
import json, os, sys
port, token, connection_string = sys.argv[1:]
path = ".run/gateway/appsettings.json"
settings = json.load(open(path))
settings["PrescriptionGateway"]["ApiBaseUrl"] = f"https://localhost:{port}"
json.dump(settings, open(path, "w"), indent=2)
path = "/usr/share/PrescriptionGateway/instances/demo/settings.json"
settings = json.load(open(path)) if os.path.exists(path) else {"api_token": token}
settings["connection_string"] = connection_string
os.makedirs(os.path.dirname(path), exist_ok=True)
json.dump(settings, open(path, "w"), indent=2)
PY

.run/gateway/PrescriptionGatewayService --service --instance demo
