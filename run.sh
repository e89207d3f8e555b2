#!/usr/bin/env bash
# Starts MivoBex as a user runs it: builds it, starts the exam server's stand-in (stubs/ExamServer) on
# 127.0.0.1:5080, points the stand-in scanner at a feed folder and runs MivoBex.exe under Mono.
set -e
cd "$(dirname "$0")"
dotnet build MivoBex.sln -v q -nologo
mkdir -p feed setup
export MIVOBEX_SCANNER_FEED="${MIVOBEX_SCANNER_FEED-$PWD/feed}"
export DESKTOP_SESSION=KDE   # Mono then skips GTK2, which clashes with the GTK3 that OpenCV loads
mono stubs/ExamServer/bin/Debug/net48/ExamServer.exe http://127.0.0.1:5080/ stubs/ExamServer/data.json setup &
server=$!
trap 'kill $server' EXIT
cd MivoBex/bin/Debug/net48   # the program keeps its DB, SCAN and Azmon folders beside MivoBex.exe
if [ -n "${DISPLAY:-}" ]; then mono MivoBex.exe; else xvfb-run -a -s "-screen 0 1366x768x24" mono MivoBex.exe; fi
