#!/usr/bin/env bash
# The start command: builds QuataVel.exe, lays the stand-ins beside it, points config/settings.json at the member API
# stand-in (when there is no settings.json), starts that stand-in on member-api-data/, and runs the launcher under
# Mono with stubs/bin first on PATH. Usage: bash stubs/start.sh [--start-services]
set -e
repo="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$repo/QuataVel.csproj" -nologo -v quiet -clp:"NoSummary;ErrorsOnly" >&2
root="$repo/bin/Debug/net48"
bash "$repo/stubs/lay.sh" "$root"
port="${MEMBER_API_PORT:-8790}"
mkdir -p "$root/config" "$root/member-api-data"
[ -f "$root/config/settings.json" ] || printf '{\n  "apiBaseUrl": "http://127.0.0.1:%s"\n}\n' "$port" > "$root/config/settings.json"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  nohup node "$repo/stubs/member-api/server.js" "$port" "$root/member-api-data" > "$root/logs-member-api.txt" 2>&1 &
  sleep 1
fi
export PATH="$repo/stubs/bin:$PATH" ProgramFiles="$root/Program Files"
cd "$root"
exec mono QuataVel.exe "$@"
