#!/usr/bin/env bash
# End-to-end tests: builds launcher.exe and runs it for real (mono, under its own Xvfb + trayer),
# one job of ../shared/JOBS.md a test, each in a fresh folder on ports of its own.
set -u
root=$(cd "$(dirname "$0")/.." && pwd); T=$(mktemp -d); mono=$(command -v mono); pass=0 fail=0 pids=
dotnet build "$root/src/quarera/client/launcher" -o "$T/out" -nologo -v q >"$T/build.log" || { cat "$T/build.log"; echo "0 passed, 1 failed"; exit 1; }
poll() { for _ in $(seq 150); do "$@" >/dev/null 2>&1 && return 0; sleep 0.2; done; return 1; }   # up to ~30 s
kill_tree() { local c; for c in $(pgrep -P "$1"); do kill_tree "$c"; done; kill -9 "$1" 2>/dev/null; }
end() { for p in $pids; do kill_tree "$p"; done; pids=; }
d=90; while [ -e /tmp/.X$d-lock ] || [ -e /tmp/.X11-unix/X$d ]; do d=$((d+1)); done; export DISPLAY=:$d
Xvfb :$d -screen 0 1024x768x24 >/dev/null 2>&1 & X=$!; poll test -e /tmp/.X11-unix/X$d
trayer --edge top --align right --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 & TR=$!; poll xdotool search --name '^panel$'

# prep NAME: a fresh folder D with the build and the stand-in server; launch PORT [PATH]: mono launcher.exe in D
prep() { D=$T/$1; mkdir "$D"; cp "$T"/out/* "$root/stubs/server.mjs" "$D/"; }
launch() { (cd "$D" && PATH=${2:-$root/stubs/bin:$PATH} PORT=$1 "$mono" launcher.exe >out.txt 2>&1; echo $? >"$D/rc") & pids="$pids $!"; disown; }
up() { poll curl -sf "http://127.0.0.1:$1/api/state"; }
logged() { poll grep -qF "$1" "${2:-$D/client.log}"; }
dialog() { poll xdotool search --name '^VALLANIA$' && xdotool key --window "$(xdotool search --name '^VALLANIA$' | head -1)" Return 2>/dev/null; }
tray() { xdotool mousemove 1010 12 click 3; sleep 1; xdotool key $1 Return; }   # Down: 打开界面, Down Down: 打开日志, Down Down Down: 退出
tray_up() { poll sh -c 'xwininfo -children -id $(xdotool search --name "^panel$") | grep -q "2 children"'; }   # icon embedded
test_() { if "$2"; then pass=$((pass+1)); echo "ok   $1"; else fail=$((fail+1)); echo "FAIL $1"; tail -n 5 "$D"/client.log "$D"/out.txt 2>/dev/null; fi; end; }

j1() { prep j1; launch 7911; up 7911 && logged "=== VALLANIA 客户端" && logged "port: 7911" && logged "QUARERA_NO_OPEN=1"; }
j2() { prep j2; launch 7921; up 7921 || return 1
  launch 7921; poll test -e "$D/rc" && [ "$(cat "$D/rc")" = 0 ] || return 1   # the second one exits by itself, with 0
  [ "$(pgrep -fc "$D/server.mjs")" = 1 ] && up 7921; }
j3() { node -e 'require("net").createServer().listen(7931, "127.0.0.1")' & pids="$pids $!"; disown
  prep j3; poll bash -c "echo >/dev/tcp/127.0.0.1/7931"; launch 7931; up 7932 && logged "port: 7932"; }
j4() { prep j4; mkdir "$D/node"; ln -s "$(command -v node)" "$D/node\\node.exe"; ln -s "$(command -v node)" "$D/node/node.exe"
  launch 7941 "$root/stubs/bin"; logged "node: $D/node\\node.exe" && up 7941 || return 1; end
  prep j4b; launch 7942 "$root/stubs/bin"; dialog && poll test -e "$D/rc" && [ ! -e "$D/client.log" ]; }
j5() { prep j5; echo 'console.error("boom"); process.exit(1);' >"$D/server.mjs"; launch 7951
  dialog && logged "notepad: $D/client.log" "$D/out.txt" && logged "[err] boom" "$D/out.txt" && logged "port: 7960" || return 1
  prep j5b; rm "$D/server.mjs"; launch 7961; dialog && poll test -e "$D/rc"; }
j6() { prep j6; launch 7971; up 7971 && tray_up || return 1
  tray "Down Down"; logged "notepad: $D/client.log" "$D/out.txt" && logged "port: 7971" "$D/out.txt" || return 1
  tray "Down Down Down"; poll test -e "$D/rc" && ! pgrep -f "$D/server.mjs"; }
j7() { prep j7; launch 7981; up 7981 && tray_up && pkill -f "$D/server.mjs" && poll sh -c 'xwininfo -root -tree | grep -q 本地服务已停止，点托盘「退出」再重新打开。'; }

test_ "J1 start" j1; test_ "J2 already running" j2; test_ "J3 busy port" j3; test_ "J4 finding Node" j4
test_ "J5 service does not come up" j5; test_ "J6 tray menu" j6; test_ "J7 service stops" j7
kill $TR $X 2>/dev/null; rm -rf "$T"
echo "$pass passed, $fail failed"; [ "$fail" = 0 ]
