#!/usr/bin/env bash
# ./run.sh test                      builds everything and runs all tests under Xvfb
# ./run.sh start [player arguments]  builds if needed and starts Stubble.exe
set -euo pipefail
cd "$(dirname "$0")"

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
exe=src/bin/Debug/Stubble.exe

build() {
    gcc -shared -fPIC -O2 -Wall -o stubs/win32/libwin32.so stubs/win32/win32.c -lGL -lX11 -ldl
    dotnet build tests/Stubble.Tests/Stubble.Tests.csproj -nologo -v q
}

case "${1:-}" in
    test)
        build
        xvfb-run -a -s "-screen 0 1920x1080x24" \
            mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            tests/Stubble.Tests/bin/Debug/Stubble.Tests.dll -noshadow
        ;;
    start)
        shift
        [ -f "$exe" ] || build
        if [ ! -f "$exe" ]; then
            echo "The player does not compile yet: only its library is built." >&2
            exit 1
        fi
        if [ -z "${DISPLAY:-}" ]; then
            exec xvfb-run -a -s "-screen 0 1920x1080x24" mono "$exe" "$@"
        fi
        exec mono "$exe" "$@"
        ;;
    *)
        echo "usage: ./run.sh test | ./run.sh start [player arguments]" >&2
        exit 2
        ;;
esac
