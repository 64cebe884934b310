#!/usr/bin/env bash
# Builds the service build, the Windows build with the GUI, the stand-ins and the tests, and runs the tests (which start the
# stand-ins themselves; the gateway trusts their certificate through SSL_CERT_FILE).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/make-cert.sh
export SSL_CERT_FILE=$PWD/.run/ca-bundle.pem
dotnet build PrescriptionGateway.slnx -v q -nologo
dotnet test tests/PrescriptionGatewayService.Tests --no-build -v q --logger "console;verbosity=normal"
