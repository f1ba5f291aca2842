#!/usr/bin/env bash
# Builds the tool, then tries each start of Program.Main under Mono as a user runs it: /self-test,
# /batch on a BOOT/APP layout made here, and the window under Xvfb, closed with its 关闭 button.
set -u
cd "$(dirname "$0")"
passed=0
failed=0
result() {
    if [ "$1" -eq 0 ]; then passed=$((passed + 1)); echo "PASS $2"; else failed=$((failed + 1)); echo "FAIL $2"; fi
}
if ! dotnet build -c Release -nologo -v q; then
    echo "0 passed, 1 failed"
    exit 1
fi
exe=$PWD/bin/Release/net48/Md203FirmwareTool.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
# A 4-byte boot at address 0 and a 4660-byte app for 0x2800, as BIN files.
layout() {
    mkdir -p "$1/BOOT" "$1/APP"
    printf '\001\002\003\004' > "$1/BOOT/boot.bin"
    head -c 4660 /dev/zero | tr '\000' '\132' > "$1/APP/A.bin"
}

mono "$exe" /self-test "$work/report.txt"
code=$?
cat "$work/report.txt"
result $code "/self-test exits 0 and writes its report"

layout "$work/batch"
mono "$exe" /batch "$work/batch"
code=$?
# The merged file holds boot, app and the feature block's record at 0xFF00, then EOF.
[ $code -eq 0 ] && grep -q '^:10FF0000' "$work/batch/OUTPUT/FW_A.ihex" && [ "$(tail -n 1 "$work/batch/OUTPUT/FW_A.ihex" | tr -d '\r')" = ":00000001FF" ]
result $? "/batch with one BOOT and a good APP exits 0 and writes OUTPUT/FW_A.ihex (exit $code)"
echo ':1000000' > "$work/batch/APP/BAD.hex"
mono "$exe" /batch "$work/batch"
code=$?
[ $code -eq 1 ] && grep -q 'APP失败：BAD.hex；第1行' "$work/batch/OUTPUT/ERR.txt"
result $? "/batch with an APP that does not parse exits 1 and names it in OUTPUT/ERR.txt (exit $code)"

layout "$work/window"
cp "$exe" "$work/window/"
# Exit 1: no output appeared; exit 2: clicking 关闭 at the bottom right did not end the program.
xvfb-run -a -s "-screen 0 1024x768x24" bash -c '
    mono "$1/Md203FirmwareTool.exe" &
    pid=$!
    for i in $(seq 60); do [ -f "$1/OUTPUT/FW_A.ihex" ] && break; sleep 1; done
    [ -f "$1/OUTPUT/FW_A.ihex" ] || { kill $pid; exit 1; }
    # The button, 95 by 28, sits 15 from the right edge and 10 below the top of the 48-high
    # bottom panel. It is enabled once the batch ends, so the click is repeated until then.
    for i in $(seq 20); do
        window=$(xdotool search --name "MD203" | head -n 1)
        if [ -n "$window" ]; then
            eval "$(xdotool getwindowgeometry --shell "$window")"
            xdotool mousemove --window "$window" $((WIDTH - 62)) $((HEIGHT - 24)) click 1
        fi
        sleep 1
        kill -0 $pid 2>/dev/null || exit 0
    done
    kill $pid
    exit 2' _ "$work/window"
code=$?
[ -f "$work/window/OUTPUT/FW_A.ihex" ]
result $? "the window runs the batch beside the executable into OUTPUT/FW_A.ihex"
[ $code -eq 0 ]
result $? "the window's 关闭 button ends the program after the batch (exit $code)"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
