#!/usr/bin/env bash
# Runs SolveRio here with the stand-ins of stubs/: `bash run.sh --einmal [VERSION]` publishes BravoTro VERSION
# (default 2.0.0) on a loopback server, points UpdateBase at it, runs `SolveRio.exe --einmal`, then `--version`.
set -euo pipefail
cd "$(dirname "$0")"
out=src/BravoTro_Update/SolveRio/bin/Debug/net48
work=/tmp/solverio
rm -rf $work
export WINTRUST_CAFILE=$work/trusted.pem MONO_REGISTRY_PATH=$work/registry
dotnet build -v q src/BravoTro_Update/SolveRio
gcc -shared -fPIC -o $out/libwintrust.so stubs/wintrust/wintrust.c
[ -f $out/BravoTro.exe ] || bash stubs/bravotro/make.sh 1.0.0 $out/BravoTro.exe
bash stubs/update-server/publish.sh $work/site "${2:-2.0.0}"
python3 -u -m http.server 0 --bind 127.0.0.1 --directory $work/site > $work/server.log 2>&1 &
trap "kill $!" EXIT
until grep -q 'port [0-9]' $work/server.log; do sleep 0.2; done
port=$(grep -o 'port [0-9]*' $work/server.log | cut -d' ' -f2)
mkdir -p $MONO_REGISTRY_PATH/LocalMachine/software/zalvimex/bravotro
echo "<values><value name=\"UpdateBase\" type=\"string\">http://127.0.0.1:$port/</value></values>" \
  > $MONO_REGISTRY_PATH/LocalMachine/software/zalvimex/bravotro/values.xml
rc=0
mono $out/SolveRio.exe --einmal || rc=$?
mono $out/SolveRio.exe --version
exit $rc
