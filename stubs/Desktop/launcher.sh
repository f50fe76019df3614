#!/bin/sh
# Stand-in for Windows starting PrivatoWallpaper.exe (this machine has no binfmt_misc): runs the
# helper under Mono through a link named PrivatoWallpaper, so the process is named PrivatoWallpaper
# as on Windows (Process.GetProcessesByName looks for that name).
d=$(cd "$(dirname "$0")" && pwd)
l=${TMPDIR:-/tmp}/PrivatoWallpaper-$(id -u)
mkdir -p "$l"
[ -e "$l/PrivatoWallpaper" ] || ln -sf "$(command -v mono)" "$l/PrivatoWallpaper"
exec "$l/PrivatoWallpaper" "$d/PrivatoWallpaper.mono.exe" "$@"
