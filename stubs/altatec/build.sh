#!/bin/sh
# Stand-in for the classic altatec programs, which these machines lack: builds stub.exe and bundles it with
# mkbundle into native executables under the classic names in build/ (the stand-in installation folder).
# The four names are hard links of one bundle; build/mono/ keeps the Mono program itself, the PE file
# that MenuCompatibility can read.
set -e
cd "$(dirname "$0")"
dotnet build altatec.csproj -nologo -v q -m:2
rm -rf build && mkdir -p build/mono
cp bin/Debug/*.dll bin/Debug/stub.exe bin/Debug/stub.exe.config build/mono/
mkbundle --simple -o build/ALTATEC.exe bin/Debug/stub.exe -L bin/Debug -L /usr/lib/mono/4.5 -L /usr/lib/mono/4.5/Facades \
  --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config
for name in ALTATEC_ altatecAuswahlmenue Terminplaner.net; do ln build/ALTATEC.exe "build/$name.exe"; done
