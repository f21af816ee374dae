#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts the stand-in shard on loopback, puts the stand-in
# ClassicUO beside the launcher and starts the launcher against that shard. Arguments go to the
# stand-in shard (see README).
set -euo pipefail
cd "$(dirname "$0")"
for project in src:out stubs/ClassicUO:out/ClassicUO stubs/Shard:out/shard; do
  dotnet build "${project%%:*}" -c Release -o "${project#*:}" -nologo -v q -clp:ErrorsOnly
done
mono out/shard/Shard.exe "$@" &
shard=$!
trap 'kill $shard' EXIT
sleep 2
DEMIGOD_API=http://127.0.0.1:8471/api mono out/Demigod.exe
