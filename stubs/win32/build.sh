#!/bin/sh
# Builds the stand-in for the Windows DLLs (user32, kernel32, shell32, ntdll) that these Linux machines lack.
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -O2 -Wall -shared -fPIC -o build/libwin32stub.so win32.c -lX11 -lXtst -lXRes -lpthread
