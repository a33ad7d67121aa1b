#!/bin/sh
# Builds the game stand-in (see game.c) into OUTDIR:
#   RimWorldWin64.exe, ProcessProbe27.exe, UnityCrashHandler64.exe, LaunchPolicyProbe.exe
# (one binary, behaviour switched by its name). Prints nothing but errors.
set -e
if [ $# -ne 1 ]; then echo "usage: $0 OUTDIR" >&2; exit 2; fi
out=$1
src=$(cd "$(dirname "$0")" && pwd)/game.c
mkdir -p "$out"
exe=$out/RimWorldWin64.exe
# Static if possible (glibc warns about getaddrinfo in static builds; that is harmless).
if ! cc -std=c99 -static -O2 -o "$exe" "$src" >/dev/null 2>&1; then
    cc -std=c99 -O2 -o "$exe" "$src"
fi
for name in ProcessProbe27.exe UnityCrashHandler64.exe LaunchPolicyProbe.exe; do
    cp -f "$exe" "$out/$name"
done
chmod 755 "$exe" "$out/ProcessProbe27.exe" "$out/UnityCrashHandler64.exe" "$out/LaunchPolicyProbe.exe"
