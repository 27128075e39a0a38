#!/bin/sh
# Stand-in browser for the tests: records the url it is asked to open.
echo "$1" >> "$(dirname "$0")/opened.txt"
