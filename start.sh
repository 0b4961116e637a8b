#!/usr/bin/env bash
# Starts the API stand-in and the desktop program, each on 127.0.0.1, and prints the address to open.
# Ports: API_PORT (default 5080) and APP_PORT (default 5090). Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"

API_URL="http://127.0.0.1:${API_PORT:-5080}"
APP_URL="http://127.0.0.1:${APP_PORT:-5090}"

# Build first, one after the other, so the two runs do not build shared projects at the same time.
dotnet build stubs/ApiServer/PeldaTia.ApiStandIn.csproj -nologo -v q
dotnet build 001_PeldaTiaDesktop/src/PeldaTia.Desktop.csproj -nologo -v q

for url in "$API_URL" "$APP_URL"; do
	if curl -s -o /dev/null "$url/"; then
		echo "$url is already in use: set API_PORT / APP_PORT to free ports." >&2
		exit 1
	fi
done

dotnet run --no-build --project stubs/ApiServer -- --urls "$API_URL" &
API_PID=$!
trap 'kill "$API_PID" 2>/dev/null || true' EXIT

until curl -s -o /dev/null "$API_URL/"; do
	kill -0 "$API_PID" 2>/dev/null || { echo "The API stand-in did not start." >&2; exit 1; }
	sleep 0.5
done
echo "API stand-in: $API_URL/"

# The program reads its API address from ApiConfiguration:BaseAddress, set here through the environment.
ApiConfiguration__BaseAddress="$API_URL/" dotnet run --no-build --project 001_PeldaTiaDesktop/src/PeldaTia.Desktop.csproj -- --urls "$APP_URL"
