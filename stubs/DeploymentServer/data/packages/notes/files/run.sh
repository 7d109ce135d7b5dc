#!/bin/sh
# Run command of the sample user package, launched by the GUI: records the launch.
cd "$(dirname "$0")" || exit 1
echo "$(id -un) $(date)" >> launched.txt
