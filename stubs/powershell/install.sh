#!/bin/sh
# Installs real PowerShell (the NuGet dotnet tool "PowerShell" 7.6.10; 7.7.0 does not install
# here) into ./tool for the powershell.exe stand-in beside this file, if it is not there yet.
# Put this folder on PATH so that the program's Process.Start("powershell.exe") finds the stand-in.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
[ -x "$here/tool/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$here/tool"
