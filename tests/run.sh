#!/usr/bin/env bash
# The project's test command: installs what is missing (Debian 12, as root), starts the servers the
# tests talk to on 127.0.0.1 in a temporary folder, builds SSH.sln, runs every test project under
# xvfb-run and ends with one line "N passed, N failed". Stops what it started, also on failure.
# TEST_PROJECT=<project or solution> limits the run; further arguments go to `dotnet test` (e.g. --filter X).
set -uo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
SERVERS="$ROOT/tests/servers"
export DEBIAN_FRONTEND=noninteractive DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

die() { echo "run.sh: $*" >&2; echo "0 passed, 1 failed"; exit 1; }

# 1. Packages (mono-devel brings Mono's WinForms and libgdiplus; dotnet test runs net48 tests on mono)
PKGS=(mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth openssh-server openssh-client
      socat inetutils-telnetd rsh-redone-server dante-server tinyproxy)
missing=()
for p in "${PKGS[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing+=("$p")
done
if ((${#missing[@]})); then
  echo "Installing: ${missing[*]}"
  norc=""  # keep the packages' own system-wide services from starting while installing
  [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; norc=1; }
  apt-get update -qq && apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
  ok=$?; [ -n "$norc" ] && rm -f /usr/sbin/policy-rc.d
  ((ok == 0)) || die "apt-get install failed"
fi

# 2. Temporary folder, cleanup, test account
T=$(mktemp -d); chmod 755 "$T"   # the test account's sshd child reads authorized_keys here
PIDS=()
cleanup() {
  for p in "${PIDS[@]}"; do kill -- "-$p" 2>/dev/null || kill "$p" 2>/dev/null; done
  wait 2>/dev/null; rm -rf "$T"
}
trap cleanup EXIT
trap 'exit 130' INT TERM

export SSH_TEST_HOST=127.0.0.1 SSH_TEST_USER=${SSH_TEST_USER:-sshtest}
export SSH_TEST_PASSWORD=${SSH_TEST_PASSWORD:-"Pw-$(od -An -N6 -tx1 /dev/urandom | tr -d ' \n')"}
id "$SSH_TEST_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$SSH_TEST_USER" || die "useradd failed"
echo "$SSH_TEST_USER:$SSH_TEST_PASSWORD" | chpasswd || die "chpasswd failed"
export SOCKS_TEST_USER=$SSH_TEST_USER SOCKS_TEST_PASSWORD=$SSH_TEST_PASSWORD   # dante checks system accounts
export HTTP_PROXY_USER=proxyuser HTTP_PROXY_PASSWORD="proxy-$(od -An -N4 -tx1 /dev/urandom | tr -d ' \n')"

# Ports: free ones in 20000-29999 (below the kernel's ephemeral range, so test clients never take them)
port=$((20000 + ($$ % 995) * 10))
for v in SSH TELNET RLOGIN RAW SILENT CLOSING SOCKS SOCKS_AUTH HTTP_PROXY; do
  while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
  export "${v}_TEST_PORT=$port"; port=$((port + 1))
done

# Keys: host keys for sshd, user keys for the tests (all in authorized_keys)
export SSH_TEST_HOSTKEYS="$T/hostkeys" SSH_TEST_KEYS="$T/keys"
mkdir -p "$SSH_TEST_HOSTKEYS" "$SSH_TEST_KEYS" /run/sshd
hk() { ssh-keygen -q -N '' -C "test host key" -f "$SSH_TEST_HOSTKEYS/ssh_host_$1_key" "${@:2}"; }
uk() { ssh-keygen -q -C "$1@tests" -f "$SSH_TEST_KEYS/$1" "${@:2}"; }
{ hk rsa -t rsa -b 2048 && hk dsa -t dsa && hk ecdsa256 -t ecdsa -b 256 && hk ecdsa384 -t ecdsa -b 384 &&
  hk ecdsa521 -t ecdsa -b 521 && hk ed25519 -t ed25519 &&
  uk id_rsa -N '' -t rsa -b 2048 -m PEM && uk id_rsa_openssh -N '' -t rsa -b 2048 && uk id_dsa -N '' -t dsa -m PEM &&
  uk id_ecdsa -N '' -t ecdsa -b 256 -m PEM && uk id_ed25519 -N '' -t ed25519 &&
  uk id_rsa_pass -N secret -t rsa -b 2048 -m PEM; } || die "ssh-keygen failed"
cat "$SSH_TEST_KEYS"/*.pub >"$T/authorized_keys"; chmod 644 "$T/authorized_keys"

# 3. Servers, each in its own session (so the trap kills its children too), logs in $T/<name>.log
start() { local name=$1 port=$2; shift 2; setsid "$@" >"$T/$name.log" 2>&1 </dev/null & PIDS+=($!); up "$!" "$port" "$name"; }
up() {  # wait until pid $1 listens on port $2, or fail loudly
  for _ in $(seq 100); do
    kill -0 "$1" 2>/dev/null || break
    (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null && return 0; sleep 0.1
  done
  cat "$T/$3.log" >&2; die "$3 did not start on port $2"
}
fill() { sed -e "s|@DIR@|$T|g; s|@PORT@|$2|g; s|@USER@|$HTTP_PROXY_USER|g; s|@PASS@|$HTTP_PROXY_PASSWORD|g" "$SERVERS/$1"; }
listen() { echo "TCP-LISTEN:$1,bind=127.0.0.1,reuseaddr,fork"; }

fill sshd_config "$SSH_TEST_PORT" >"$T/sshd_config"
/usr/sbin/sshd -t -f "$T/sshd_config" || die "sshd config rejected"
start sshd "$SSH_TEST_PORT" /usr/sbin/sshd -D -e -f "$T/sshd_config"
export SSH_TEST_LOG="$T/sshd.log"
start telnetd "$TELNET_TEST_PORT" socat "$(listen "$TELNET_TEST_PORT")" EXEC:"/usr/sbin/telnetd -h",nofork
start rlogind "$RLOGIN_TEST_PORT" socat "$(listen "$RLOGIN_TEST_PORT")" EXEC:/usr/sbin/in.rlogind,nofork
start raw "$RAW_TEST_PORT" socat "$(listen "$RAW_TEST_PORT")" PIPE
start silent "$SILENT_TEST_PORT" socat "$(listen "$SILENT_TEST_PORT")" EXEC:"sleep 3600"
start closing "$CLOSING_TEST_PORT" socat "$(listen "$CLOSING_TEST_PORT")" SYSTEM:"echo closing service line"
# SOCKS4, SOCKS4a and SOCKS5 without auth: OpenSSH's dynamic forwarding through our sshd (dante has no 4a)
start socks "$SOCKS_TEST_PORT" ssh -N -D "127.0.0.1:$SOCKS_TEST_PORT" -p "$SSH_TEST_PORT" -o BatchMode=yes -o IdentitiesOnly=yes \
  -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o ExitOnForwardFailure=yes -o ServerAliveInterval=30 \
  -i "$SSH_TEST_KEYS/id_ed25519" "$SSH_TEST_USER@127.0.0.1"
# SOCKS5 with username/password: dante, checking the system account
fill danted.conf "$SOCKS_AUTH_TEST_PORT" >"$T/danted.conf"
start danted "$SOCKS_AUTH_TEST_PORT" /usr/sbin/danted -f "$T/danted.conf" -p "$T/danted.pid"
{ fill tinyproxy.conf "$HTTP_PROXY_TEST_PORT"
  for v in SSH TELNET RLOGIN RAW SILENT; do p=${v}_TEST_PORT; echo "ConnectPort ${!p}"; done; } >"$T/tinyproxy.conf"
start tinyproxy "$HTTP_PROXY_TEST_PORT" /usr/bin/tinyproxy -d -c "$T/tinyproxy.conf"
echo "Servers on 127.0.0.1: ssh $SSH_TEST_PORT, telnet $TELNET_TEST_PORT, rlogin $RLOGIN_TEST_PORT, raw $RAW_TEST_PORT," \
  "silent $SILENT_TEST_PORT, closing $CLOSING_TEST_PORT, socks4/4a/5 $SOCKS_TEST_PORT, socks5+auth $SOCKS_AUTH_TEST_PORT, http-proxy $HTTP_PROXY_TEST_PORT (folder $T)"

# 4. Build and test
cd "$ROOT" || die "no $ROOT"
TARGET=${TEST_PROJECT:-SSH.sln}
dotnet build "$TARGET" -nologo -v q -clp:ErrorsOnly || die "build of $TARGET failed"
xvfb-run -a timeout -k 30 "${TEST_TIMEOUT:-60m}" dotnet test "$TARGET" --no-build -nologo "$@" 2>&1 | tee "$T/test.log"
rc=${PIPESTATUS[0]}
sum() { grep -aoE "^\s*(Passed|Failed)! +- .*\b$1: +[0-9]+" "$T/test.log" | awk '{s += $NF} END {print s + 0}'; }
passed=$(sum Passed); failed=$(sum Failed)
((rc != 0 && failed == 0)) && { echo "run.sh: dotnet test exited with $rc" >&2; failed=1; }
echo "$passed passed, $failed failed"
((rc == 0 && failed == 0))
