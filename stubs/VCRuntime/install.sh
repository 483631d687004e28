#!/bin/sh
# Stand-in for the Visual C++ 2015-2019 x64 runtime: Debian's tesseract needs none, but
# Configuration.DownloadOcr asks the registry for one. This copies the runtime's registry entry
# (HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64) into Mono's registry store.
set -e
key=/etc/mono/registry/LocalMachine/software/microsoft/visualstudio/14.0/vc/runtimes/x64
mkdir -p "$key"
cp "$(dirname "$0")/values.xml" "$key/values.xml"
