#!/usr/bin/env bash
# Builds the native stand-ins into stubs/native/build/ with the machine's gcc:
#   libcBPOSLib.so     for the Ingenico BPOS driver (dlopen("libcBPOSLib.so"))
#   libasapecr.dll.so  for the Asap PEC driver ([DllImport("asapecr.dll")])
# Put the folder on LD_LIBRARY_PATH before starting the program or the tests:
#   export LD_LIBRARY_PATH="$PWD/stubs/native/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
CFLAGS="-shared -fPIC -O2 -Wall -fvisibility=hidden"
gcc $CFLAGS -Wl,-soname,libcBPOSLib.so -o build/libcBPOSLib.so bpos/cbposlib.c -lpthread
gcc $CFLAGS -Wl,-soname,libasapecr.dll.so -o build/libasapecr.dll.so asapecr/asapecr.c
