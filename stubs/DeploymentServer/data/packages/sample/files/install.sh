#!/bin/sh
# Install command of the sample package: marks the installation and writes this computer's
# inventory, <computer name>.txt, which the agent uploads when this is its IAudit package.
cd "$(dirname "$0")" || exit 1
cp readme.txt installed.txt || exit 2
uname -a > "$(uname -n).txt"
