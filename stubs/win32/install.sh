#!/bin/sh
# Puts the stand-in for the Windows desktop in front of BentoBox.exe in folder $1 (the build's
# output, or the tests' output): builds libbentowin32.so, copies it there and adds the maps of
# dllmap.config to $1/BentoBox.exe.config (made if missing, its other settings kept; run again
# and the maps are replaced, not repeated). Used only by the start and test commands.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:?usage: install.sh FOLDER-WITH-BentoBox.exe}
"$here/build.sh"
cp "$here/libbentowin32.so" "$dir/"
cfg="$dir/BentoBox.exe.config"
[ -f "$cfg" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$cfg"
# drop an earlier copy of the maps, then insert them before </configuration>
sed -i '/<!-- stubs\/win32 (begin)/,/<!-- stubs\/win32 (end) -->/d' "$cfg"
awk -v block="$here/dllmap.config" '
  { i = index($0, "</configuration>") }
  i { if (substr($0, 1, i - 1) ~ /[^ \t]/) print substr($0, 1, i - 1); while ((getline l < block) > 0) print l; print substr($0, i); next }
  { print }' "$cfg" > "$cfg.tmp" && mv "$cfg.tmp" "$cfg"
