#!/bin/bash
# Stand-in of a Poly video endpoint's SSH command line for DorviLia (004 PolySSHClient, 019 PolyStatusChecker):
# the forced command of the stand-in sshd (see start.sh). Each SSH user is one endpoint; its state (microphone mute
# and the call it is in) is kept in a file under the state directory given as $1, so it lasts across sessions.
# It prints a greeting line, then answers the commands the code sends, one per line:
#   dial manual auto <uri> | hangup all | getcallstate | mute near on|off|get | mute register|unregister
#   callstate register|unregister
state_dir="${1:-/tmp/poly-ssh/state}"
mkdir -p "$state_dir"
state="$state_dir/$(id -un)"
mute=off; call=""; callid=0
[ -f "$state" ] && . "$state"
save() { printf 'mute=%q\ncall=%q\ncallid=%q\n' "$mute" "$call" "$callid" > "$state"; }
callstate_events=false; mute_events=false

echo "Poly stand-in $(id -un) ready"
while IFS= read -r line; do
    line="${line%$'\r'}"
    case "$line" in
        "dial manual auto "*)
            uri="${line#dial manual auto }"
            callid=$((callid + 1)); call="$uri"; save
            echo "Dialing manual"
            $callstate_events && echo "cs: call[$callid] chan[0] dialstr[$call] state[RINGING]"
            $callstate_events && echo "cs: call[$callid] chan[0] dialstr[$call] state[CONNECTED]"
            ;;
        "hangup all")
            echo "hanging up all"
            $callstate_events && [ -n "$call" ] && echo "cs: call[$callid] chan[0] dialstr[$call] state[DISCONNECTED]"
            call=""; save
            ;;
        "getcallstate")
            if [ -n "$call" ]; then echo "cs: call[$callid] speed[1920] dialstr[$call] state[connected]"; else echo "system is not in a call"; fi
            ;;
        "mute near on"|"mute near off")
            mute="${line#mute near }"; save
            echo "mute near $mute"
            $mute_events && echo "notification:mutestatus:near:$mute"
            ;;
        "mute near get") echo "mute near $mute" ;;
        "mute register") mute_events=true; echo "mute registered" ;;
        "mute unregister") mute_events=false; echo "mute unregistered" ;;
        "callstate register") callstate_events=true; echo "callstate registered" ;;
        "callstate unregister") callstate_events=false; echo "callstate unregistered" ;;
        "exit") exit 0 ;;
        "") ;;
        *) echo "error: command not found" ;;
    esac
done
