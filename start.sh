#!/usr/bin/env bash
# Builds everything, then starts in the background: the SQL Server stand-in (127.0.0.1:14330),
# the exception logging service (http://127.0.0.1:8731/ExceptionLogger) and the example site,
# fastcgi-mono-server4 (127.0.0.1:9000) behind nginx (http://127.0.0.1:8080/). bash stop.sh stops them.
set -e
cd "$(dirname "$0")"
dotnet build Leap.Diagnostics.slnx
mkdir -p .run/nginx examples/Website/bin
cp src/Leap.Diagnostics/bin/Debug/net48/Leap.Diagnostics.dll examples/Website/bin/

start() { # name, port, command...
    local name=$1 port=$2
    shift 2
    "$@" > ".run/$name.log" 2>&1 &
    echo $! > ".run/$name.pid"
    for _ in $(seq 150); do
        if (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null; then echo "$name is listening on 127.0.0.1:$port"; return; fi
        sleep 0.2
    done
    echo "$name did not start:"; cat ".run/$name.log"; exit 1
}

start sqlserver 14330 mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330
start service 8731 mono src/Leap.Diagnostics.Host/bin/Debug/net48/Leap.Diagnostics.Host.exe
start fastcgi 9000 fastcgi-mono-server4 "/applications=/:$PWD/examples/Website" /socket=tcp:127.0.0.1:9000
start nginx 8080 nginx -p "$PWD/.run/nginx" -c "$PWD/examples/Website/nginx.conf"
