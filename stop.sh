#!/usr/bin/env bash
# Stops what start.sh started.
cd "$(dirname "$0")"
for pidfile in .run/*.pid; do
    [ -e "$pidfile" ] || continue
    kill "$(cat "$pidfile")" 2> /dev/null
    rm -f "$pidfile"
done
