#!/bin/sh
# Check script of the sample package: exit 0 = go on installing, 1 = already installed, other = cannot install.
command -v uname >/dev/null || exit 2
exit 0
