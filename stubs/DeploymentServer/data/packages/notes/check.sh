#!/bin/sh
# Check script of the sample user package, run in the user's session: exit 0 = go on installing,
# 1 = already installed, other = cannot install (here: the user has no home folder).
[ -d "$HOME" ] || exit 2
exit 0
