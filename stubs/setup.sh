#!/usr/bin/env bash
# Installe ce dont le stand-in d'hôte Windows (stubs/windows-host.py) a besoin, s'il manque :
# PowerShell (outil dotnet, dans stubs/.tools) et le serveur SSH asyncssh de Debian.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! /usr/bin/python3 -c 'import asyncssh, cryptography' 2>/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y python3-asyncssh python3-cryptography openssh-client
fi
if [ ! -x "$here/.tools/pwsh" ]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path "$here/.tools"
fi
