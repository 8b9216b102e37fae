#!/usr/bin/env bash
# End-to-end test of the install job: the built Setup.exe against the stand-in download servers
# (stubs/origin). The pinned digest names the genuine runtime, so the job must stop at the checksum.
cd "$(dirname "$0")/.." || exit 1
tmp=$(mktemp -d) passed=0 failed=0 pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$tmp"' EXIT
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
# Port 0 lets the system pick a free port, which the server then prints.
python3 -u -m http.server 0 --bind 127.0.0.1 --directory stubs/origin >"$tmp/out" 2>"$tmp/log" & pids+=($!)
Xvfb -displayfd 3 -nolisten tcp 3>"$tmp/display" 2>/dev/null & pids+=($!)
for _ in $(seq 100); do
  port=$(grep -o 'port [0-9]*' "$tmp/out" | cut -d' ' -f2) display=$(cat "$tmp/display")
  [ -n "$port" ] && [ -n "$display" ] && break; sleep 0.1
done
export DISPLAY=:$display
url=http://127.0.0.1:$port programs="$tmp/data/Programs/Fentetec Browser"
HOME=$tmp XDG_DATA_HOME=$tmp/data FENTETEC_ORIGIN=$url FENTETEC_RUNTIME_URL=$url/electron-v45.7.0-win32-x64.zip \
  mono bin/Debug/net48/Setup.exe --no-launch >/dev/null 2>&1 & setup=$! pids+=($!)
for _ in $(seq 600); do window=$(xdotool search --name '^Fentetec Browser setup$' 2>/dev/null) && break; sleep 0.1; done
check "error dialog shown" '[ -n "$window" ]'
[ -n "$window" ] && xdotool key --window "$window" Return 2>/dev/null
for _ in $(seq 100); do kill -0 $setup 2>/dev/null || break; sleep 0.1; done
kill $setup 2>/dev/null; wait $setup; code=$?
check "exit code 1" '[ $code = 1 ]'
check "runtime archive served" 'grep -q "GET /electron-v45.7.0-win32-x64.zip HTTP/1.1\" 200" "$tmp/log"'
check "nothing fetched under /release/" '! grep -q "/release/" "$tmp/log"'
check "no install, staging folder or archive left" '[ -d "$programs" ] && [ -z "$(ls -A "$programs")" ]'
echo "$passed passed, $failed failed"
[ $failed = 0 ]
