#!/bin/sh
# Braneto's agent hook on an SSH host, as claude-settings.json beside it names it:
# `braneto-hook.sh hook 1 claude EVENT`, with the event's JSON on standard input. The event's
# plain fields go to the terminal as OSC 633;P;BranetoHook=EVENT;REPORT (REPORT is base64 JSON),
# which the Braneto tab hands to the app as remote:hook. Always 0 and silent: the agent goes on.
exec 2>/dev/null
[ "$1" = hook ] && [ "$2" = 1 ] || exit 0
agent=$3 event=$4
case $agent$event in *[!A-Za-z]*) exit 0 ;; esac
input=$(head -c 65536 | tr -d '\n')

# A string field of the event that needs no escaping; anything else is left out.
field() {
  printf '%s' "$input" | sed -n "s/.*\"$1\"[[:space:]]*:[[:space:]]*\"\([^\"\\\\]*\)\".*/\1/p" | cut -c 1-4000
}

report="{\"agent\":\"$agent\""
for pair in session:session_id tool:tool_name message:message reason:reason prompt:prompt; do
  value=$(field "${pair#*:}")
  [ -n "$value" ] && report="$report,\"${pair%%:*}\":\"$value\""
done
printf '\033]633;P;BranetoHook=%s;%s\007' "$event" "$(printf '%s}' "$report" | base64 | tr -d '\n')" > /dev/tty
exit 0
