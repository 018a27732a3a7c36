#!/usr/bin/env python3
"""Stand-in for the Voice AI download server that AlneVan.UI's VoiceStudioPayload fetches from
(placeholder host https://downloads.example/public/voice-studio/v1/). The payload is built from our
own files: VoiceRuntime/ holds what RvcRuntimeInstaller.FindPreparedPython checks (.h2-revision,
.h2-ready.json, blank hubert and rmvpe assets), a Python (on Windows a venv made with
`python -m venv --copies`, elsewhere a `python.exe` launcher for python3) and the RVC worker stand-in
(stubs/rvc-worker); VoiceDefaults/ holds Toji.zip, Furina.zip and Michael.zip, each a stand-in
checkpoint of the form that worker reads (a zip whose data.pkl holds config, f0 and version, no
weights) with an index. The payload zip is cut into the 64 MiB parts 000.bin, 001.bin, ...;
VoicePayload.json (Length, Hashes) is written into the program's folder and the parts are served on
127.0.0.1 until Ctrl+C.
Usage: python3 voice_payload.py <program folder> [port, default 18691; 0 takes a free one]
Point the program at it with CYBERIA_VOICE_PAYLOAD_URL=http://127.0.0.1:<port>/. Standard library only."""
import hashlib
import http.server
import io
import json
import os
import pickle
import subprocess
import sys
import tempfile
import zipfile

PART_SIZE = 64 * 1024 * 1024
REVISION = "7ef19867780cf703841ebafb565a4e47d1ea86ff"  # RvcRuntimeInstaller.Revision
VOICES = {"Toji": 40000, "Furina": 48000, "Michael": 32000}
WORKER = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "rvc-worker", "h2_rvc_worker.py")


def zipped(entries):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, content in entries.items():
            archive.writestr(name, content)
    return data.getvalue()


def build():
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        with open(WORKER, "rb") as worker:
            runtime = {".h2-revision": REVISION, ".h2-ready.json": json.dumps({"importsVerified": True}),
                       "assets/hubert/hubert_base.pt": b"", "assets/rmvpe/rmvpe.pt": b"",
                       "h2_rvc_worker.py": worker.read()}
        for name, content in runtime.items():
            archive.writestr("VoiceRuntime/" + name, content)
        if os.name == "nt":
            with tempfile.TemporaryDirectory() as temp:
                subprocess.run([sys.executable, "-m", "venv", "--copies", "--without-pip", os.path.join(temp, ".venv")], check=True)
                for folder, _, files in os.walk(temp):
                    for file in files:
                        path = os.path.join(folder, file)
                        archive.write(path, "VoiceRuntime/" + os.path.relpath(path, temp).replace(os.sep, "/"))
        else:
            launcher = zipfile.ZipInfo("VoiceRuntime/python.exe")
            launcher.external_attr = 0o100755 << 16  # the run bit, kept on extraction
            archive.writestr(launcher, '#!/bin/sh\nexec python3 "$@"\n')
        for name, rate in VOICES.items():
            checkpoint = zipped({name + "/data.pkl": pickle.dumps({"config": [rate], "f0": 1, "version": "v2"}, protocol=2)})
            index = hashlib.sha256(checkpoint).digest() * 4
            archive.writestr(f"VoiceDefaults/{name}.zip", zipped({name + ".pth": checkpoint, name + ".index": index}))
    payload = data.getvalue()
    return {f"{i // PART_SIZE:03d}.bin": payload[i:i + PART_SIZE] for i in range(0, len(payload), PART_SIZE)}, len(payload)


def main():
    program, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 18691
    parts, length = build()
    os.makedirs(program, exist_ok=True)
    with open(os.path.join(program, "VoicePayload.json"), "w") as manifest:
        json.dump({"Length": length, "Hashes": [hashlib.sha256(part).hexdigest() for part in parts.values()]}, manifest)

    class Parts(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            body = parts.get(self.path.rsplit("/", 1)[-1])
            self.send_response(404 if body is None else 200)
            self.send_header("Content-Length", str(len(body or b"")))
            self.end_headers()
            self.wfile.write(body or b"")

        def log_message(self, *args):
            pass

    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Parts)
    print(f"Voice payload stand-in on http://127.0.0.1:{server.server_port}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
