#!/bin/sh
# Builds the stand-in for the Windows desktop (win32.c) into libbentowin32.so beside this script,
# and with a folder argument also installs it for the BentoBox.exe there (see install.sh). Its soname
# is libXinerama.so.1, so Mono's Screen finds its XineramaIsActive (see win32.c).
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -Wl,-soname,libXinerama.so.1 -o "$here/libbentowin32.so" "$here/win32.c" -lX11 -lXext -ldl -lpthread
