#!/usr/bin/env bash
# Starts one service with the stand-ins it needs: stubs/start.sh optima|enova [--check-config] [--verbose]
# Builds the solution, starts the WAMP router (port 18080) and the SQL Server stand-in (port 14330),
# sets the Enova service's environment variables, and runs the service in the foreground with its
# stdout and stderr in {logDirectory}/{logPrefix}.out.log and .err.log, as the service wrapper
# does. The stand-ins stop when the service ends (Ctrl+C).
set -euo pipefail
cd "$(dirname "$0")/.."
service=${1:-}
case $service in
  optima) output=LordaNex.Optima.Service/bin/Debug/net10.0 program=LordaNex.Optima.Service.dll ;;
  enova) output=LordaNex.Enova.Service/bin/Debug/net10.0 program=LordaNex.Enova.Service.dll
    export LORDANEX_ENOVA_PASSWORD=${LORDANEX_ENOVA_PASSWORD-enova-demo}
    export LORDANEX_SQL_CONNECTION_STRING=${LORDANEX_SQL_CONNECTION_STRING-"Server=127.0.0.1,14330;Database=enova;User ID=sa;Password=stand-in;Encrypt=False"} ;;
  *) echo "usage: stubs/start.sh optima|enova [service arguments]" >&2; exit 2 ;;
esac
shift
dotnet build LordaNex.slnx -nologo -v q -clp:ErrorsOnly
[ -d stubs/wamp-router/node_modules ] || npm ci --prefix stubs/wamp-router --omit=optional --no-fund
node stubs/wamp-router/router.js 18080 &
stand_ins=$!
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll 14330 stubs/erp/lordanex.db &
stand_ins="$stand_ins $!"
trap 'kill $stand_ins 2>/dev/null' EXIT
for port in 18080 14330; do
  until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
read -r logs prefix < <(node -e 'const d = require(process.argv[1]).diagnostics || {};
  console.log(d.logDirectory || "daemon", d.logPrefix || "lordanexsync-" + process.argv[2])' "./$output/config/$service.json" "$service")
case $logs in /*) ;; *) logs=$output/$logs ;; esac
mkdir -p "$logs"
dotnet "$output/$program" "$@" > >(trap '' INT; tee -a "$logs/$prefix.out.log") 2> >(trap '' INT; tee -a "$logs/$prefix.err.log" >&2)
