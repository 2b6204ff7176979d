#!/usr/bin/env bash
# Lays out a recognition runtime folder the way RuntimeInstaller.Check expects it, around the
# PaddleOCRSharp stand-in: PaddleOCRSharp.dll, a PaddleOCR.dll placeholder for the native engine,
# inference/ with the tesseract model the stand-in reads with. Then packs it as the archive that
# the stand-in server serves at the ArchiveUrl path. The archive is padded to
# RuntimeInstaller.ArchiveSize, so that the installer's SHA-256 check is the one that refuses it.
# Usage: bash stubs/make-runtime.sh OUT_DIR   (after the solution is built)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=${1:?usage: make-runtime.sh OUT_DIR}
dll=$(ls -t "$root"/stubs/PaddleOCRSharp/bin/*/net48/PaddleOCRSharp.dll | head -n 1)
size=$(sed -n 's/.*ArchiveSize = \([0-9]*\);.*/\1/p' "$root/src/PelriRix/RuntimeInstaller.cs")
rm -rf "$out/runtime"
mkdir -p "$out/runtime/inference" "$out/download/receipt"
cp "$dll" "$out/runtime/"
echo "placeholder for the native PaddleOCR engine: the stand-in hands recognition to tesseract" > "$out/runtime/PaddleOCR.dll"
cp /usr/share/tesseract-ocr/*/tessdata/chi_sim.traineddata "$out/runtime/inference/"
python3 - "$out/runtime" "$out/download/receipt/runtime.zip" "$size" <<'PY'
import io, os, sys, zipfile
src, dest, size = sys.argv[1], sys.argv[2], int(sys.argv[3])
def pack(pad):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for dirpath, _, files in os.walk(src):
            for name in sorted(files):
                path = os.path.join(dirpath, name)
                z.write(path, os.path.relpath(path, src))
        z.writestr(zipfile.ZipInfo("padding.bin"), b"\0" * pad, zipfile.ZIP_STORED)
    return buf.getvalue()
data = pack(0)
data = pack(size - len(data))
assert len(data) == size
open(dest, "wb").write(data)
PY
echo "runtime folder: $out/runtime; archive: $out/download/receipt/runtime.zip"
