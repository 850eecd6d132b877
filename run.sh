#!/usr/bin/env bash
# Installs what Launcher.exe and its stand-ins need (Debian packages, pwsh), builds them, then
#   bash run.sh test                          runs the tests under Xvfb
#   bash run.sh start [--game] [--release DIR] starts Launcher.exe in the game folder game/
set -euo pipefail
cd "$(dirname "$0")"
missing=$(for p in mono-complete xvfb xauth libgdiplus gcc fonts-nanum; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing; fi
export PATH="$PWD/stubs:$PATH:$HOME/.dotnet/tools"
command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10
dotnet build tests -c Release
bin=tests/bin/Release/net48
gcc -shared -fPIC -o $bin/libuser32.so stubs/win32.c && cp $bin/libuser32.so $bin/libgdi32.so
gcc -o $bin/SuperTank.exe stubs/SuperTank.c
mcs -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:$bin/TEAMLauncher.exe stubs/TEAMLauncher.cs
xvfb=; [ -n "${DISPLAY:-}" ] || xvfb="xvfb-run -a"
case "${1:-}" in
test)
    # xunit runs a shadow copy of Launcher.exe, so the stand-in libraries are found on the path.
    export TEAM_SOLMEBEX_ORIGIN=http://127.0.0.1:8766 LD_LIBRARY_PATH=$PWD/$bin
    $xvfb dotnet test tests -c Release --no-build ;;
start)
    shift; game=0; settings=()
    while [ $# -gt 0 ]; do case $1 in --game) game=1 ;; --release) settings=(--release "$(realpath "$2")"); shift ;; esac; shift; done
    root=$PWD/game
    mkdir -p $root/lang/zh_CN $root/TEAM_SOLMEBEX_Maps/Valley
    install -t $root $bin/{Launcher.exe,libuser32.so,libgdi32.so,TEAMLauncher.exe,SuperTank.exe}
    for f in TEAM_SOLMEBEX_Maps/Valley/00.i16 {,lang/zh_CN/}stageN_16{b,f}.i16; do [ -e $root/$f ] || : > $root/$f; done
    python3 stubs/server.py --port 8765 --nickname 솔메벡스 "${settings[@]}" & pids=$!
    trap 'kill $pids' EXIT
    until (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.1; done
    if [ $game = 1 ]; then $root/SuperTank.exe & pids="$pids $!"; fi
    export TEAM_SOLMEBEX_ORIGIN=http://127.0.0.1:8765
    $xvfb mono $root/Launcher.exe ;;
*) echo "usage: bash run.sh test | start [--game] [--release DIR]" >&2; exit 2 ;;
esac
