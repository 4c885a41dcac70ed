#!/usr/bin/env bash
# Builds the program, its stand-ins and its tests, then runs the tests as the program runs here:
# under Xvfb and Mono, with stubs/bin first on PATH, inside the test network (stubs/netns) with the
# Jellyfish server stand-in, and with user data of their own. Needs root (network namespaces).
# Extra arguments go to xunit.console, e.g. ./test.sh -class Jellyfish_Connect.Tests.StartTests
set -eu -o pipefail
cd "$(dirname "$0")"
repo=$(pwd)

dotnet build JellyfishConnect.slnx
stubs/netns up

runner=$(find "$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -n 1)
userdata=$(mktemp -d)
trap 'rm -rf "$userdata"' EXIT

status=0
ip netns exec jf-client env PATH="$repo/stubs/bin:$PATH" MONO_IOMAP=all \
    XDG_DATA_HOME="$userdata/data" XDG_CONFIG_HOME="$userdata/config" \
    xvfb-run -a -s "-screen 0 1280x1024x24" \
    mono --debug=casts "$runner" "$repo/tests/bin/Debug/net48/JellyfishConnect.Tests.dll" -noshadow -noappdomain "$@" \
    | tee "$userdata/run.log" || status=$?

# xunit's totals as one plain line: "N passed, N failed, N skipped".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$userdata/run.log" |
    while read -r total errors failed skipped; do
        echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
    done
exit $status
