#!/usr/bin/env bash
# The project's one command: installs what this machine lacks, builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=()
command -v mono >/dev/null || packages+=(mono-complete)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}" >/dev/null
fi

# Backslash paths (the host passes Windows paths) resolve under Mono.
export MONO_IOMAP=all

dotnet build ZALVETIA.slnx -nologo -v q
dotnet test ZALVETIA.slnx --no-build -nologo
