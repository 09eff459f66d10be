#!/usr/bin/env bash
# Starts the stand-ins, then the program in this console (Ctrl+C or Enter stops it).
source "$(dirname "$0")/standins.sh"
cd src/bin/Debug/net48 && mono DispenseWindowsService.exe
