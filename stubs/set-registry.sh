#!/bin/bash
# Stand-in for the product's Windows setup: writes the registry values that it sets, in Mono's registry
# (HKEY_LOCAL_MACHINE\SOFTWARE\SmartPaper\APP under $MONO_REGISTRY_PATH, else /etc/mono/registry).
# Usage: stubs/set-registry.sh APP name=value ...   (APP: SmartKroll, SmartPaper or SmartReport; replaces the key's values)
set -e
app=$(echo "$1" | tr 'A-Z' 'a-z'); shift
dir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/smartpaper/$app"
mkdir -p "$dir"
{
  echo "<values>"
  for pair in "$@"; do
    value=$(printf '%s' "${pair#*=}" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g')
    echo "<value name=\"${pair%%=*}\" type=\"string\">$value</value>"
  done
  echo "</values>"
} > "$dir/values.xml"
