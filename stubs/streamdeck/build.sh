#!/bin/sh
# Stand-in for the Stream Deck software, which these machines lack: builds the test host into
# stubs/streamdeck/bin/Release/net10.0/streamdeck.dll.
set -e
cd "$(dirname "$0")"
dotnet build streamdeck.csproj -c Release -nologo -v q
