#!/usr/bin/env bash
# Builds the program and its stand-ins, starts the stand-ins and runs the tests.
source "$(dirname "$0")/standins.sh"
dotnet test -nologo tests/DispenseWindowsService.Tests.csproj
