#!/usr/bin/env bash
# Builds the stand-in denoiser (denoise.c, see its header) into OUTDIR under the file name that
# Denoiser.cs's DllImport resolves to on Linux.
# Usage: bash stubs/denoise/build.sh OUTDIR
set -euo pipefail
out="${1:?usage: build.sh OUTDIR}"
mkdir -p "$out"
cc -O2 -shared -fPIC -o "$out/libunicorn_denoise.so" "$(dirname "$0")/denoise.c" -lm
