#!/usr/bin/env bash
# Builds welvalix and runs it as a user does (mono, MONO_IOMAP=all) under X, answering its boxes with
# xdotool. Each test gets a fresh copy of the build and a fresh HOME, so Mono's registry starts empty.
set -u
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
build=$PWD/bin/Release/net48
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
pass=0 fail=0 ok=true n=0

fresh() { # a new folder $app holding the build, and a new $home
    n=$((n + 1)); app=$tmp/$n/app; home=$tmp/$n/home; out=$tmp/$n/out
    mkdir -p "$app" "$home"; cp -pr "$build"/. "$app"
}
answer() { # answer TITLE KEYS...: waits for the box named TITLE and presses KEYS in it
    local title=$1; shift
    timeout 20 xdotool search --sync --onlyvisible --name "^$title\$" windowfocus --sync key "$@" > /dev/null ||
        { echo "  no box: $title"; ok=false; }
}
run() { # run ANSWERS ARGS...: starts welvalix, answers each box in ANSWERS (box: OK; yes/no: the association question)
    local answers=$1 a; shift
    (cd "$app" && HOME=$home MONO_IOMAP=all timeout 40 mono welvalix.exe "$@" 2>&1 | cat > "$out"; echo "${PIPESTATUS[0]}" > "$out.rc") &
    for a in $answers; do
        case $a in
            box) answer 'NICE Viewer' Return ;;
            yes) answer 'NICE Viewer File Association' Return ;;
            no) answer 'NICE Viewer File Association' Tab Return ;;
        esac
    done
    wait $!
    rc=$(cat "$out.rc")
}
exits() { [ "$rc" = "$1" ] || { echo "  exit $rc, wanted $1"; ok=false; }; }
has() { grep -qxF -- "$1" "$out" || { echo "  missing line: $1"; ok=false; }; }
lacks() { ! grep -q -- "$1" "$out" || { echo "  unexpected: $1"; ok=false; }; }
done_test() { # done_test NAME: counts the test just run
    if $ok; then pass=$((pass + 1)); echo "ok: $1"; else fail=$((fail + 1)); echo "FAIL: $1"; sed 's/^/  | /' "$out"; fi
    ok=true
}
registry() { # registry KEY VALUE: lays down the default value of HKCU\KEY as Mono stores it
    local dir=$home/.mono/registry/CurrentUser/$1
    mkdir -p "$dir"
    printf '<values><value name="" type="string">%s</value></values>\n' "$2" > "$dir/values.xml"
}
command_key=software/classes/vnc_auto_file/shell/open/command

# help
fresh; run box -h; exits 0; lacks '^arg='
fresh; run box --help; exits 0; lacks '^arg='
done_test "help: -h, --help"

# a bad command line
fresh; run box a b c; exits 1; lacks '^arg='
fresh; run box -x; exits 1; lacks '^arg='
done_test "bad command line: three arguments, unknown option"

# launching the viewer for a server
fresh; run "" myhost:1; exits 0
has "arg=myhost:1"; has "DCV_ROOT=$app"; has "RVN_RECEIVER_PATH=$app/bin64"
grep -q "^Path=$app/bin64;$app/lib64;" "$out" || { echo "  Path: $(grep ^Path= "$out")"; ok=false; }
lacks '^DCV_PROXY_'; lacks '^DCV_VERBOSE='
done_test "launch for a server"

fresh; mkdir "$app/DCV"; run "" myhost:1; exits 0
has "DCV_ROOT=$app/DCV"; has "RVN_RECEIVER_PATH=$app/DCV/bin64"
done_test "launch with a DCV folder beside the exe"

fresh; rm -r "$app/RealVNC"; run box myhost:1; exits 1
done_test "missing viewer"

# verbose diagnostics
fresh; run box --verbose myhost:1; exits 0
has "arg=-console"; has "arg=myhost:1"; has "DCV_VERBOSE=1"
done_test "verbose"

# a config file and its proxy settings
fresh; printf '[Options]\nProxyServer = proxy.example:3128\nproxytype=Socks\n' > "$tmp/$n/my conf.vnc"
run "" "$tmp/$n/my conf.vnc" myhost:1; exits 0
has "arg=-config"; has "arg=$tmp/$n/my conf.vnc"; has "arg=myhost:1"
has "DCV_PROXY_TYPE=SOCKS5"; has "DCV_PROXY_SERVER=proxy.example"; has "DCV_PROXY_PORT=3128"
done_test "config file with a socks proxy"

fresh; printf '[connection]\nProxyServer=:3128\n' > "$tmp/$n/c.vnc"; run "" "$tmp/$n/c.vnc"; exits 0
has "DCV_PROXY_TYPE=HTTP"; has "DCV_PROXY_SERVER=localhost"; has "DCV_PROXY_PORT=3128"
fresh; printf '[Options]\nFullScreen=1\n[Other]\nProxyServer=p:1\n' > "$tmp/$n/c.vnc"; run "" "$tmp/$n/c.vnc"; exits 0
has "arg=$tmp/$n/c.vnc"; lacks '^DCV_PROXY_'
done_test "config file: default proxy host and type, no proxy"

for config in '[Connection]\nProxyServer=a:1\n[Options]\nProxyServer=b:2\n' '[Options]\nProxyServer=host:\n' '[Options]\nProxyServer=a:b:c\n'; do
    fresh; printf "$config" > "$tmp/$n/c.vnc"; run box "$tmp/$n/c.vnc"; exits 1; lacks '^arg='
done
done_test "rejected configs: proxy in two sections, no port, a:b:c"

# cleaning stale associations
fresh; registry "$command_key" '/gone/welvalix.exe "%1"'; registry software/classes/.vnc vnc_auto_file
run yes myhost:1; exits 0; has "arg=myhost:1"
[ ! -e "$home/.mono/registry/CurrentUser/software/classes/vnc_auto_file" ] || { echo "  vnc_auto_file kept"; ok=false; }
[ ! -e "$home/.mono/registry/CurrentUser/software/classes/.vnc" ] || { echo "  .vnc kept"; ok=false; }
done_test "stale association, answer Yes"

fresh; registry "$command_key" '/gone/welvalix.exe "%1"'
run no myhost:1; exits 0; has "arg=myhost:1"
[ -e "$home/.mono/registry/CurrentUser/$command_key/values.xml" ] || { echo "  vnc_auto_file deleted"; ok=false; }
done_test "stale association, answer No"

fresh; mkdir -p "$tmp/$n/Nice Viewer"; touch "$tmp/$n/Nice Viewer/welvalix.exe"
registry "$command_key" "&quot;$tmp/$n/Nice Viewer/welvalix.exe&quot; &quot;%1&quot;"
run "" myhost:1; exits 0; has "arg=myhost:1"
done_test "quoted association path with a space, no question"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
