#!/bin/sh
# Builds the stand-in for the Windows DLLs (user32, kernel32, shell32, ntdll) that these Linux machines lack.
set -e
cd "$(dirname "$0")"
mkdir -p build
# nodelete: Mono unloads P/Invoke libraries at exit while the hotkey thread may still run in this one.
gcc -O2 -Wall -shared -fPIC -Wl,-z,nodelete -o build/libwin32stub.so win32.c -lX11 -lXtst -lXRes -lpthread
