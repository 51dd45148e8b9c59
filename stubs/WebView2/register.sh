#!/usr/bin/env bash
# Registers the stand-in WebView2 runtime for the current user, in Mono's registry under $HOME,
# where the launcher looks for the Edge runtime (HKCU\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-...}).
set -euo pipefail
key="$HOME/.mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}"
mkdir -p "$key"
printf '<values>\n<value name="pv" type="string">1.0.0.0</value>\n</values>\n' > "$key/values.xml"
