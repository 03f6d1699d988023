#!/bin/sh
# Stands in for Windows' HKLM\SOFTWARE\Microsoft\Cryptography value MachineGuid (set once when
# Windows is installed), which LicenseProtocol.CurrentWindowsDevice reads. Mono keeps HKLM as files
# in its machine registry folder: $MONO_REGISTRY_PATH if set, else /etc/mono/registry (Debian's
# mono). Writes a random GUID there in Mono's own values.xml format, only when none is present,
# so the computer keeps one id. Prints the GUID. Run as root for the default folder.
set -eu
dir=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography
file=$dir/values.xml
if ! grep -q '^<value name="MachineGuid"$' "$file" 2>/dev/null; then
    guid=$(cat /proc/sys/kernel/random/uuid)
    mkdir -p "$dir"
    entry="<value name=\"MachineGuid\"
type=\"string\">$guid</value>"
    if [ -s "$file" ]; then
        # Another value of this key is already there: the new one goes in before </values>.
        awk -v entry="$entry" '/^<\/values>$/ { print entry } { print }' "$file" > "$file.tmp"
    else
        printf '<values>\n%s\n</values>\n' "$entry" > "$file.tmp"
    fi
    mv "$file.tmp" "$file"
fi
guid=$(sed -n '/^<value name="MachineGuid"$/{n;s/^type="string">\(.*\)<\/value>$/\1/p;}' "$file")
echo "$guid"
