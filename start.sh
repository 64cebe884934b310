#!/usr/bin/env bash
# Builds the gateway and the API stand-in, starts the stand-in on https://localhost:$API_PORT,
# points a copy of the gateway's output (.run/gateway) at it, writes instance demo's settings.json
# if absent, and runs `--service --instance demo` in the foreground (Ctrl+C stops both).
# Environment: API_PORT (5443), API_TOKEN (demo-token), API_MIN_VERSION (1.0).
set -euo pipefail
cd "$(dirname "$0")"
API_PORT=${API_PORT:-5443}
API_TOKEN=${API_TOKEN:-demo-token}

dotnet build PrescriptionGateway.slnx -c Release -f net10.0 -v q -nologo
bash stubs/make-cert.sh
export SSL_CERT_FILE=$PWD/.run/ca-bundle.pem

dotnet stubs/ApiStandIn/bin/Release/net10.0/ApiStandIn.dll --urls "https://127.0.0.1:$API_PORT" \
  --Token="$API_TOKEN" --MinVersion="${API_MIN_VERSION:-1.0}" \
  --Kestrel:Certificates:Default:Path=.run/cert.pem --Kestrel:Certificates:Default:KeyPath=.run/key.pem &
trap 'kill $(jobs -p) 2>/dev/null' EXIT

rm -rf .run/gateway
cp -r src/bin/Release/net10.0 .run/gateway
python3 - "$API_PORT" <<'PY'
import json, sys
path = ".run/gateway/appsettings.json"
settings = json.load(open(path))
settings["PrescriptionGateway"]["ApiBaseUrl"] = f"https://localhost:{sys.argv[1]}"
json.dump(settings, open(path, "w"), indent=2)
PY

demo=/usr/share/PrescriptionGateway/instances/demo
if [ ! -f "$demo/settings.json" ]; then
  mkdir -p "$demo"
  printf '{\n  "api_token": "%s",\n  "connection_string": ""\n}\n' "$API_TOKEN" > "$demo/settings.json"
fi

.run/gateway/PrescriptionGatewayService --service --instance demo
