#!/usr/bin/env bash
# Stand-in for a serial cable between two machines: a pseudo-terminal pair from socat.
# Builds modem_ioctl.c (the modem-line stand-in) with gcc, starts the pair in a temporary
# folder, exports the two device paths as SECS_SERIAL_A and SECS_SERIAL_B and the library as
# LD_PRELOAD, runs the command it is given, then stops socat and exits with the command's code.
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
gcc -shared -fPIC -O2 -o "$work/modem_ioctl.so" "$here/modem_ioctl.c" -ldl || exit 1
socat pty,raw,echo=0,link="$work/A" pty,raw,echo=0,link="$work/B" &
socat_pid=$!
for _ in $(seq 100); do
    [ -e "$work/A" ] && [ -e "$work/B" ] && break
    sleep 0.05
done
# Holding each end open keeps socat up while the ports under test open and close them.
exec 3<>"$work/A" 4<>"$work/B"
export SECS_SERIAL_A=$(readlink -f "$work/A")
export SECS_SERIAL_B=$(readlink -f "$work/B")
export LD_PRELOAD="$work/modem_ioctl.so${LD_PRELOAD:+:$LD_PRELOAD}"
"$@"
rc=$?
exec 3>&- 4>&-
kill "$socat_pid" 2>/dev/null
wait "$socat_pid" 2>/dev/null
rm -rf "$work"
exit $rc
