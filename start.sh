#!/usr/bin/env bash
# Builds the web service and the SQL Server stand-in, then runs the stand-in (on 127.0.0.1:1433,
# data in lis.db, made from the seed when missing), the FastCGI host and nginx on
# http://localhost:8080 in the foreground; Ctrl-C (or SIGTERM) stops all that it started.
set -e
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build src/Service.csproj -nologo -v quiet
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v quiet
mkdir -p src/LogDataI Results run
export MONO_IOMAP=all

pids=()
trap 'exit 0' INT TERM
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 lis.db &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$root"/src/ /socket=tcp:127.0.0.1:9009 &
pids+=($!)
nginx -c "$root"/nginx.conf -p "$root"/ &
pids+=($!)
echo "Service: http://localhost:8080/Service.asmx (Ctrl-C stops it)"
wait
