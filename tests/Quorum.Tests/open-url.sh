#!/bin/sh
# The tests' "browser": follows the sign-in redirects to the desktop's loopback listener.
exec curl -fsSL -o /dev/null "$1"
