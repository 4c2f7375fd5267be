#!/usr/bin/env bash
# Builds the program and the replacement server from stubs/, starts the server on the port that
# src/App.config names, then the program; the server stops when the program's window closes.
set -e
cd "$(dirname "$0")"
dotnet build stubs -v q -nologo
dotnet build src -v q -nologo
port=$(grep -o '127.0.0.1:[0-9]*' src/App.config | cut -d: -f2)
mono stubs/bin/Debug/net48/TtServer.exe "$port" &
trap 'kill $!' EXIT
mono src/bin/Debug/net48/Program.exe
