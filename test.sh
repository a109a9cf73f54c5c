#!/usr/bin/env bash
# Builds everything, starts the servers that the tests use, runs the tests and stops the servers.
set -e
cd "$(dirname "$0")"
bash stop.sh
trap 'bash stop.sh' EXIT
bash start.sh
dotnet test tests/Leap.Diagnostics.Tests/Leap.Diagnostics.Tests.csproj
