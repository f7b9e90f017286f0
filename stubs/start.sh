#!/usr/bin/env bash
# Starts the stand-in servers (unless they already run) and one headless phone with the given data
# folder (default /tmp/mydeskviewer-phone1). A second phone: run this again with another folder.
set -euo pipefail
cd "$(dirname "$0")/.."
data="${1:-/tmp/mydeskviewer-phone1}"
bash stubs/make-certs.sh >/dev/null
dotnet build MyDeskViewer.sln -v q -nologo >/dev/null
backend_pid=""
if ! (exec 3<>/dev/tcp/127.0.0.1/"${MYDESK_API_PORT:-35903}") 2>/dev/null; then
  dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll > /tmp/mydeskviewer-backend.log 2>&1 &
  backend_pid=$!
  trap '[ -n "$backend_pid" ] && kill "$backend_pid" 2>/dev/null' EXIT
  for _ in $(seq 50); do grep -q "Backend ready" /tmp/mydeskviewer-backend.log 2>/dev/null && break; sleep 0.2; done
  echo "Backend started (log: /tmp/mydeskviewer-backend.log)."
fi
dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll --data "$data"
