#!/usr/bin/env bash
# Runs SolveRio here with the stand-ins of stubs/: publishes BravoTro VERSION (default 2.0.0) on a loopback server
# and points UpdateBase at it, then `bash run.sh --einmal [VERSION]` runs `SolveRio.exe --einmal` and `--version`,
# and `bash run.sh [VERSION]` starts the service under mono-service.
set -euo pipefail
cd "$(dirname "$0")"
mode=${1:-}
[ "$mode" = --einmal ] && shift
out=$PWD/src/BravoTro_Update/SolveRio/bin/Debug/net48
work=/tmp/solverio
rm -rf $work
export WINTRUST_CAFILE=$work/trusted.pem MONO_REGISTRY_PATH=$work/registry
dotnet build -v q src/BravoTro_Update/SolveRio
gcc -shared -fPIC -o $out/libwintrust.so stubs/wintrust/wintrust.c
[ -f $out/BravoTro.exe ] || bash stubs/bravotro/make.sh 1.0.0 $out/BravoTro.exe
bash stubs/update-server/publish.sh $work/site "${1:-2.0.0}"
python3 -u -m http.server 0 --bind 127.0.0.1 --directory $work/site > $work/server.log 2>&1 &
echo $! > $work/server.pid
if [ "$mode" = --einmal ]; then trap "kill $!" EXIT; fi
until grep -q 'port [0-9]' $work/server.log; do sleep 0.2; done
port=$(grep -o 'port [0-9]*' $work/server.log | cut -d' ' -f2)
mkdir -p $MONO_REGISTRY_PATH/LocalMachine/software/zalvimex/bravotro
echo "<values><value name=\"UpdateBase\" type=\"string\">http://127.0.0.1:$port/</value></values>" \
  > $MONO_REGISTRY_PATH/LocalMachine/software/zalvimex/bravotro/values.xml
if [ "$mode" != --einmal ]; then
  mono-service -l:$work/solverio.lock -d:$out $out/SolveRio.exe
  echo "Dienst gestartet. Log: /usr/share/BravoTro/update-dienst.log"
  echo "Stoppen: kill \$(cat $work/solverio.lock) \$(cat $work/server.pid)"
  exit 0
fi
rc=0
mono $out/SolveRio.exe --einmal || rc=$?
mono $out/SolveRio.exe --version
exit $rc
