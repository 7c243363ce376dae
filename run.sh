#!/usr/bin/env bash
# ./run.sh test                              builds everything and runs all tests under Xvfb
# ./run.sh start [player arguments] [input]  builds if needed and starts Stubble.exe; paths are
#                                            taken from the current directory
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
exe="$root/src/bin/Debug/Stubble.exe"

build() {
    gcc -shared -fPIC -O2 -Wall -o "$root/stubs/win32/libwin32.so" "$root/stubs/win32/win32.c" -lGL -lX11 -ldl
    dotnet build "$root/tests/Stubble.Tests/Stubble.Tests.csproj" -nologo -v q
}

case "${1:-}" in
    test)
        build
        packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
        xvfb-run -a -s "-screen 0 1920x1080x24" \
            mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            "$root/tests/Stubble.Tests/bin/Debug/Stubble.Tests.dll" -noshadow
        ;;
    start)
        shift
        [ -f "$exe" ] || build
        if [ -z "${DISPLAY:-}" ]; then
            exec xvfb-run -a -s "-screen 0 1920x1080x24" mono "$exe" "$@"
        fi
        exec mono "$exe" "$@"
        ;;
    *)
        echo "usage: ./run.sh test | ./run.sh start [player arguments] [input]" >&2
        exit 2
        ;;
esac
