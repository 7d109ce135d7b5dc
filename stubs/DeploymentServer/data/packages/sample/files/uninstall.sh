#!/bin/sh
# Uninstall command of the sample package: removes what install.sh wrote.
cd "$(dirname "$0")" || exit 1
rm -f installed.txt "$(uname -n).txt"
