#!/bin/sh
# Stand-in for what a Windows registry already holds (Mono keeps HKCU in ~/.mono/registry): the
# Run key, and App Paths\chrome.exe naming the browser launcher beside this script.
k=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion
mkdir -p "$k/run" "$k/app paths/chrome.exe"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' \
  "$(cd "$(dirname "$0")" && pwd)/chromium.sh" > "$k/app paths/chrome.exe/values.xml"
