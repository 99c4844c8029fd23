#!/usr/bin/env bash
# Builds the project and runs its tests inside a private network namespace, so that the event
# mediator's multicast and the remoting servers reach no network but the namespace's own.
# The test process is node NODE2; the tests start master nodes as NODE1 in a UTS namespace of
# their own. Ends with "N passed, N failed"; exits non-zero when a test fails or none ran.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

dotnet build tests/Navsuite.Tests.csproj -nologo -v q

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
printf '127.0.0.1 localhost NODE1 NODE2 NODE3\n' > "$work/hosts"

set +e
unshare --net --uts --mount --fork bash -c '
    set -e
    ip link set lo up
    ip route add 224.0.0.0/4 dev lo src 127.0.0.1
    hostname NODE2
    mount --bind "$1/hosts" /etc/hosts
    MONO_IOMAP=all dotnet test tests/Navsuite.Tests.csproj --no-build -nologo \
        --logger "trx;LogFileName=$1/results.trx" "${@:2}"
' bash "$work" "$@"
status=$?
set -e

passed=0
failed=0
if [ -f "$work/results.trx" ]; then
    counters=$(grep -o '<Counters [^>]*>' "$work/results.trx")
    passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<< "$counters")
    failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<< "$counters")
fi
echo "$passed passed, $failed failed"
if [ "$status" -ne 0 ] || [ "$failed" -ne 0 ] || [ "$passed" -eq 0 ]; then
    exit 1
fi
