#!/usr/bin/env bash
# Builds the layer and runs it against a fresh database on the SQL Server stand-in (stubs/SqlServer):
#   bash run.sh test      the xunit tests under Mono; the last line is "N passed, N failed"
#   bash run.sh example   the example program under Mono
set -euo pipefail
cd "$(dirname "$0")"
what=${1:-test}
case "$what" in
    test) project=tests/Tests.csproj; output=tests/bin/Release/net48; config=xunit.console.exe.config ;;
    example) project=example/Example.csproj; output=example/bin/Release/net48; config=Example.exe.config ;;
    *) echo "usage: bash run.sh test|example" >&2; exit 2 ;;
esac

dotnet build stubs/SqlServer/SqlServer.csproj -c Release -nologo -v quiet
dotnet build "$project" -c Release -nologo -v quiet

# The stand-in picks a free port (0) and says which on its first line.
work=$(mktemp -d)
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll 0 "$work/MCMS.db" >"$work/server.out" 2>"$work/server.err" &
server=$!
# On a failure the stand-in's log (the statements it could not run) is shown.
trap 'status=$?; kill $server 2>/dev/null; wait $server 2>/dev/null || true; [ $status -eq 0 ] || tail -40 "$work/server.err" >&2; rm -rf "$work"; exit $status' EXIT
for _ in $(seq 1 100); do
    grep -q listening "$work/server.out" && break
    kill -0 $server 2>/dev/null || { cat "$work/server.err" >&2; exit 1; }
    sleep 0.2
done
port=$(sed -nE 's/.*listening on 127\.0\.0\.1:([0-9]+).*/\1/p' "$work/server.out")
sed "s/{PORT}/$port/" "${project%/*}/App.config" >"$output/$config"

if [ "$what" = example ]; then
    mono "$output/Example.exe"
    exit
fi

# The tests run in the xunit runner's own domain (-appdomains denied), since Mono can hang unloading a
# test domain (its aborted timer thread dies in a sort); so the runner sits beside them and reads their configuration.
runner=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net472
cp "$runner"/xunit.console.exe "$runner"/*.dll "$output/"
status=0
TMPDIR="$work" mono "$output/xunit.console.exe" "$output/Tests.dll" -appdomains denied | tee "$work/tests.log" || status=$?
summary=$(grep -E 'Total: [0-9]+' "$work/tests.log" | tail -1)
[ -n "$summary" ] || exit 1
count() { sed -E "s/.*$1: ([0-9]+).*/\\1/" <<<"$summary"; }
failed=$(( $(count Failed) + $(count Errors) ))
echo "$(( $(count Total) - failed - $(count Skipped) )) passed, $failed failed"
exit $status
