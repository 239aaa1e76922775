#!/bin/sh
# Stand-in for Windows' "sc create LORVOTRA binPath= ...": writes the service's ImagePath into Mono's
# registry (HKLM\SYSTEM\CurrentControlSet\Services\LORVOTRA), where Service1 reads its install folder.
# Usage (as root): stubs/sc-create.sh /path/to/bin/VTSERVICE.exe   (MONO_REGISTRY_PATH, as Mono reads it, moves the store)
set -e
exe=$(realpath -m "$1" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')
key=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/currentcontrolset/services/lorvotra
mkdir -p "$key"
printf '<values>\n<value name="ImagePath"\ntype="string">&quot;%s&quot;</value>\n</values>\n' "$exe" > "$key/values.xml"
echo "ImagePath: \"$exe\""
