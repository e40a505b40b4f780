#!/usr/bin/env bash
# Registers the test tool's stand-in (stubs/TestTool) as both editions in Mono's file-backed
# registry, the way the tool's setup would: installs it as ROOT/bin/TestComplete.exe and
# ROOT/bin/TestExecute.exe and writes RootDir under
# HKLM\SOFTWARE\FensaRex\Test Complete\5.0\Setup and ...\Test Execute\5.0\Setup.
# Usage: MONO_REGISTRY_PATH=DIR stubs/TestTool/register-tool.sh ROOT   (after a build)
set -euo pipefail
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the registry folder}"
root=$(mkdir -p "$1" && cd "$1" && pwd)
exe="$(cd "$(dirname "$0")" && pwd)/bin/Debug/net48/TestTool.exe"
mkdir -p "$root/bin"
for edition in "Test Complete:TestComplete" "Test Execute:TestExecute"; do
  cp "$exe" "$root/bin/${edition#*:}.exe"
  key="$MONO_REGISTRY_PATH/LocalMachine/software/fensarex/$(echo "${edition%%:*}" | tr 'A-Z' 'a-z')/5.0/setup"
  mkdir -p "$key"
  printf '<values>\n<value name="RootDir"\ntype="string">%s</value>\n</values>\n' "$root" > "$key/values.xml"
done
echo "registered $root"
