#!/usr/bin/env bash
# Makes the stand-ins' localhost certificate (.run/cert.pem, .run/key.pem) once, and
# .run/ca-bundle.pem: the system's CA bundle plus that certificate, for SSL_CERT_FILE.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run
if [ ! -f .run/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout .run/key.pem -out .run/cert.pem 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt .run/cert.pem > .run/ca-bundle.pem
