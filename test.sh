#!/usr/bin/env bash
# Builds the project and runs its tests on two "machines": network namespaces of their own,
# linked only to each other by a veth pair, so that the event mediator's multicast and the
# remoting servers reach no network but theirs. The test process is node NODE2; the tests start
# master nodes as NODE1 in the other namespace (NAVSUITE_NODE1_NETNS names it).
# Ends with "N passed, N failed"; exits non-zero when a test fails or none ran.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
if ! command -v ip >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y iproute2
fi

dotnet build tests/Navsuite.Tests.csproj -nologo -v q

work=$(mktemp -d)
node1=navsuite-node1-$$
node2=navsuite-node2-$$
cleanup() {
    ip netns del "$node1" 2>/dev/null || true
    ip netns del "$node2" 2>/dev/null || true
    rm -rf "$work"
}
trap cleanup EXIT
printf '127.0.0.1 localhost\n10.77.0.1 NODE1\n10.77.0.2 NODE2\n' > "$work/hosts"

ip netns add "$node1"
ip netns add "$node2"
ip link add "nav1-$$" netns "$node1" type veth peer name "nav2-$$" netns "$node2"
for n in 1 2; do
    ns=navsuite-node$n-$$
    ip -n "$ns" link set lo up
    ip -n "$ns" addr add "10.77.0.$n/24" dev "nav$n-$$"
    ip -n "$ns" link set "nav$n-$$" up
    ip -n "$ns" route add 224.0.0.0/4 dev "nav$n-$$"
done

set +e
NAVSUITE_NODE1_NETNS=$node1 ip netns exec "$node2" unshare --uts --mount --fork bash -c '
    set -e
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
