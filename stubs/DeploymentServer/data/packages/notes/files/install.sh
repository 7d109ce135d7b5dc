#!/bin/sh
# Install command of the sample user package, run in the user's session: records who installed it.
cd "$(dirname "$0")" || exit 1
echo "$(id -un) $(date)" > "installed-$(id -un).txt"
