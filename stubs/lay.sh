#!/usr/bin/env bash
# Lays the stand-ins into a project root (the folder that holds QuataVel.exe): the bridge, ComfyUI and the plug-in
# source where absent, python311 as a Python 3 venv and an empty Photoshop install under "Program Files" (the start
# command points ProgramFiles at it). python311/python.exe runs the venv's python: a plain link would not do, as
# Python takes the folder above its link's folder for the venv. Usage: bash stubs/lay.sh <root>
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
root="$1"
for part in local-sd-bridge ComfyUI photoshop-uxp-plugin; do
  [ -e "$root/$part" ] || cp -r "$stubs/$part" "$root/$part"
done
[ -x "$root/python311/bin/python" ] || python3 -m venv "$root/python311"
rm -f "$root/python311/python.exe"
printf '#!/bin/sh\nexec "$(dirname "$0")/bin/python" "$@"\n' > "$root/python311/python.exe"
chmod +x "$root/python311/python.exe"
mkdir -p "$root/Program Files/Adobe/Adobe Photoshop 2025/Plug-ins"
