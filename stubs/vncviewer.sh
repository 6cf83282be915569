#!/bin/sh
# Stand-in for the bundled RealVNC viewer (RealVNC/VNC64/vncviewer.exe), which can't be had here.
# It opens no remote desktop: it prints the arguments and the variables the launcher hands it, and exits 0.
for a in "$@"; do echo "arg=$a"; done
for v in Path RVN_RECEIVER_PATH DCV_ROOT DCV_PROXY_TYPE DCV_PROXY_SERVER DCV_PROXY_PORT DCV_VERBOSE; do
  printenv "$v" > /dev/null && echo "$v=$(printenv "$v")"
done
exit 0
