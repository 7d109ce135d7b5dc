#!/bin/sh
# Uninstall command of the sample user package, run in the user's session.
cd "$(dirname "$0")" || exit 1
rm -f "installed-$(id -un).txt"
