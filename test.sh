#!/usr/bin/env bash
# Builds everything and runs the tests (under Xvfb, as the app's forms need a display).
set -e
cd "$(dirname "$0")"
export DESKTOP_SESSION=KDE   # Mono then skips GTK2, which clashes with the GTK3 that OpenCV loads
dotnet build MivoBex.sln -v q -nologo
xvfb-run -a -s "-screen 0 1366x768x24" dotnet test MivoBex.sln --no-build -nologo
