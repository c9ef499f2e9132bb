#!/usr/bin/env bash
# Builds the launcher, serves a sample update folder with the update-server stand-in on port 8000
# and starts the launcher in a new empty client folder against it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src && dotnet build stubs/l2
sample=$(mktemp -d) client=$(mktemp -d)
echo 1 > "$sample/version.txt"
echo "launcher sample" > "$sample/readme.txt"
mkdir "$sample/data" "$sample/system"
echo "sample data" > "$sample/data/notice.txt"
cp stubs/l2/bin/Debug/net48/l2.exe "$sample/system/"
python3 stubs/update-server.py "$sample" 8000 &
trap 'kill $!' EXIT
sleep 1
cp src/bin/Debug/net48/Launcher.exe "$client/"
echo "client folder: $client"
cd "$client" && MONO_IOMAP=all UPDATE_BASE_URL=http://127.0.0.1:8000/update/ mono Launcher.exe
