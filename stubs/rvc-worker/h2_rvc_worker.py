#!/usr/bin/env python3
"""Stand-in for the Python RVC inference worker (RVC models need PyTorch and an RVC runtime, which
no registry here serves). It speaks the protocol of AlneVan.RVC.WorkerClient over stdin/stdout:
one JSON line per request and per reply; a "block" or "audition" request is followed by `bytes`
bytes of float32 PCM and its reply by the same amount. The request kind comes under "command" or
"request"; other keys are read case-insensitively (ModelPath or model, IndexPath or index).
Work done for real: a model is read as an RVC checkpoint (a torch zip archive whose data.pkl holds
"config", whose last entry is the model's sample rate, "f0" and "version"; tensors are skipped) and
hashed (SHA-256); prepare_index writes <index>.h2.npy and then <index>.h2.json; block and audition
audio, given at the sampleRate the load asked, goes through the model's rate and comes back at the
asked rate and length (no voice conversion). Standard library only."""
import hashlib
import json
import os
import pickle
import struct
import sys
import time
import zipfile

BLOCK_SIZES = {"Fast": 5760, "Balanced": 7680, "Quality": 9600}


class InvalidModel(Exception):
    pass


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for chunk in iter(lambda: stream.read(1 << 20), b""):
            digest.update(chunk)
    return digest.hexdigest()


def existing(path, what):
    if not path or not os.path.isfile(path) or os.path.getsize(path) < 4:
        raise InvalidModel(f"{what} is missing or empty: {path}")
    return path


class _Skipped:
    """Stands for tensors and torch objects, which the stand-in never needs."""
    def __init__(self, *args, **kwargs):
        pass

    def __call__(self, *args, **kwargs):
        return self

    def __setstate__(self, state):
        pass


class _CheckpointReader(pickle.Unpickler):
    def find_class(self, module, name):
        if module == "collections" and name == "OrderedDict":
            import collections
            return collections.OrderedDict
        if module.startswith("torch"):
            return _Skipped
        raise pickle.UnpicklingError(f"{module}.{name} is not allowed in a checkpoint")

    def persistent_load(self, pid):
        return None


def read_checkpoint(path):
    """Returns (version, sample rate, has F0) as RVC's own loader reads them."""
    try:
        with zipfile.ZipFile(existing(path, "Model")) as archive:
            name = next(entry for entry in archive.namelist() if entry.endswith("data.pkl"))
            checkpoint = _CheckpointReader(archive.open(name)).load()
        rate = int(checkpoint["config"][-1])
    except InvalidModel:
        raise
    except Exception as error:
        raise InvalidModel(f"Not an RVC checkpoint: {path} ({error})")
    return str(checkpoint.get("version", "v1")), rate, bool(checkpoint.get("f0", 1))


def prepare_index(path):
    data = open(existing(path, "Index"), "rb").read()
    stem = os.path.splitext(path)[0]
    # A .npy of the index bytes (uint8 vector), then the metadata: the service checks this order.
    header = "{'descr': '|u1', 'fortran_order': False, 'shape': (%d,), }" % len(data)
    header = header + " " * ((64 - (10 + len(header) + 1) % 64) % 64) + "\n"
    with open(stem + ".h2.npy", "wb") as stream:
        stream.write(b"\x93NUMPY\x01\x00" + struct.pack("<H", len(header)) + header.encode("latin1") + data)
    with open(stem + ".h2.json", "w") as stream:
        json.dump({"source": os.path.basename(path), "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}, stream)


def resample(samples, source, target, count=None):
    if count is None:
        count = max(1, round(len(samples) * target / source))
    if (source == target and count == len(samples)) or not samples:
        return samples
    out = []
    for i in range(count):
        position = i * source / target
        left = min(int(position), len(samples) - 1)
        right = min(left + 1, len(samples) - 1)
        fraction = position - left
        out.append(samples[left] + (samples[right] - samples[left]) * fraction)
    return out


class Worker:
    def __init__(self):
        self.rate = 48000
        self.model_rate = 48000
        self.cache = set()
        self.loaded = False

    def load(self, msg, live):
        model = existing(msg.get("modelpath") or msg.get("model"), "Model")
        index = msg.get("indexpath") or msg.get("index")
        if index:
            existing(index, "Index")
        _, self.model_rate, _ = read_checkpoint(model)
        digest = msg.get("sha256") or sha256(model)
        reused = digest in self.cache
        shared = self.loaded and live
        self.cache.add(digest)
        self.rate, self.loaded = int(msg.get("samplerate") or 48000), True
        block = BLOCK_SIZES.get(str(msg.get("quality")), 7680) * self.rate // 48000
        return {"blockSize": block, "overlapMs": 40.0, "device": "CPU (stand-in)", "cachedVoices": len(self.cache),
                "sharedReused": shared, "voiceReused": reused}

    def handle(self, msg, pcm):
        kind = msg["command"]
        if kind == "inspect":
            model = existing(msg.get("model") or msg.get("modelpath"), "Model")
            index = msg.get("index") or msg.get("indexpath")
            if index:
                existing(index, "Index")
            version, rate, f0 = read_checkpoint(model)
            return {"version": version, "sampleRate": rate, "hasF0": f0, "sha256": sha256(model)}, None
        if kind == "prepare_index":
            prepare_index(msg.get("path") or msg.get("indexpath") or msg.get("index"))
            return {}, None
        if kind in ("load", "activate"):
            return self.load(msg, kind == "activate"), None
        if kind == "reset":
            return {}, None
        if kind in ("block", "audition"):
            if not self.loaded:
                raise RuntimeError("No voice is loaded.")
            start = time.perf_counter()
            samples = list(struct.unpack("<%df" % (len(pcm) // 4), pcm))
            # The model works at its own rate; the reply is at the rate and length the load asked.
            converted = resample(samples, self.rate, self.model_rate)
            samples = resample(converted, self.model_rate, self.rate, len(samples))
            out = struct.pack("<%df" % len(samples), *samples)
            return {"bytes": len(out), "inferenceMs": (time.perf_counter() - start) * 1000}, out
        raise RuntimeError(f"Unknown request: {kind}")


def main():
    stdin, stdout = sys.stdin.buffer, sys.stdout.buffer
    worker = Worker()
    while True:
        line = stdin.readline()
        if not line:
            return
        if not line.strip():
            continue
        request = json.loads(line)
        msg = {key.lower(): value for key, value in request.items()}
        msg["command"] = request.get("command") or request.get("request")
        pcm = stdin.read(int(msg.get("bytes") or 0)) if msg["command"] in ("block", "audition") else None
        try:
            reply, out = worker.handle(msg, pcm)
            reply["ok"] = True
        except InvalidModel as error:
            reply, out = {"ok": False, "kind": "invalid_model", "error": str(error)}, None
        except Exception as error:
            reply, out = {"ok": False, "kind": "worker", "error": str(error)}, None
        stdout.write((json.dumps(reply) + "\n").encode("utf-8"))
        if out is not None:
            stdout.write(out)
        stdout.flush()


if __name__ == "__main__":
    main()
