#!/bin/sh
# Stand-in for an installed Chrome (App Paths\chrome.exe): Debian's Chromium with the flags this
# machine needs (it runs as root, without a GPU and without a network of its own;
# --test-type drops the warning bar about --no-sandbox).
exec chromium --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --password-store=basic --test-type "$@"
