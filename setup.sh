#!/bin/bash
# Installs what the project needs to build and run in a 32-bit process: Debian's Mono with its
# 32-bit runtime, the 32-bit C library and OpenSSL, and the stand-in from stubs/. Run once as
# root; safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

if [ "$(dpkg --print-architecture)" = arm64 ]; then
    ARCH=armhf; CC=arm-linux-gnueabihf-gcc; COMPILER=gcc-arm-linux-gnueabihf
else
    ARCH=i386; CC="gcc -m32"; COMPILER=gcc-multilib
fi

export DEBIAN_FRONTEND=noninteractive
dpkg --add-architecture $ARCH
apt-get update
apt-get install -y --no-install-recommends mono-complete $COMPILER \
    libc6:$ARCH zlib1g:$ARCH libgssapi-krb5-2:$ARCH libssl3:$ARCH

# The 32-bit Mono packages can't be installed beside the native ones (mono-gac is Architecture:
# all), so the runtime's two packages are unpacked over /: /usr/bin/mono becomes the 32-bit
# build of the same Mono, with its own libmono-native.
work=$(mktemp -d)
(cd "$work" && apt-get download mono-runtime-sgen:$ARCH mono-runtime-common:$ARCH)
for package in "$work"/*.deb; do dpkg-deb -x "$package" /; done
rm -rf "$work"

$CC -shared -fPIC -O2 -o /usr/local/lib/libwinapi.so stubs/winapi.c -lpthread
ldconfig
