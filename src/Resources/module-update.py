#!/usr/bin/env python3
"""FenmeNo plug-in update helper for a Linux Docker host.

The systemd path unit that setup-docker.sh installs runs it whenever the plug-in puts a signed
request into the bridge inbox. For each request without a status yet it verifies the request,
downloads the DLL, checks its SHA-256, asks the plug-in to drain, stops the container, replaces
the DLL (keeping a backup), starts the container and checks the version the plug-in reports. A
failure after the DLL is touched is rolled back. Every state goes to outbox/<id>.json, heartbeats
to heartbeat.json in the bridge folder.

Usage: module-update.py container-ID host-plugin-dir host-bridge-dir native-inbox native-outbox uid gid web-port
"""
import hashlib
import hmac
import json
import os
import re
import shutil
import subprocess
import sys
import time
import urllib.request
from datetime import datetime, timezone

SCHEMA = 1
HELPER_VERSION = "0.1.0"
DLL_NAME = "GizmoV3.Plugin.FenmeNo.dll"
# FENMENO_MODULE_UPDATE_DLL_URL points the download elsewhere, e.g. at this machine for a trial.
DLL_URL = os.environ.get("FENMENO_MODULE_UPDATE_DLL_URL") or "https://plugin-updates.example/global/gizmo-api/v3/GizmoV3.Plugin.FenmeNo.dll"
MAX_DLL_BYTES = 64 * 1024 * 1024
MAX_METADATA_BYTES = 16 * 1024
# The plug-in waits up to 180 s for its grants and then answers .drain-failed itself.
DRAIN_SECONDS = 240
VERIFY_SECONDS = 180
HEARTBEAT_SECONDS = 10
VERSION = re.compile(r"(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(?:\.(0|[1-9][0-9]{0,8}))?")
HASH = re.compile(r"[a-f0-9]{64}")
GUID = re.compile(r"[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}")
EMPTY_GUID = "00000000-0000-0000-0000-000000000000"
NO_PROXY = urllib.request.build_opener(urllib.request.ProxyHandler({}))


class Failed(Exception):
    def __init__(self, code):
        super().__init__(code)
        self.code = code


def log(message):
    print(f"module-update: {message}", file=sys.stderr, flush=True)


def valid_version(value):
    return isinstance(value, str) and len(value) <= 40 and VERSION.fullmatch(value) is not None


def valid_hash(value):
    return isinstance(value, str) and HASH.fullmatch(value) is not None


def valid_id(value):
    return isinstance(value, str) and GUID.fullmatch(value.lower()) is not None and value.lower() != EMPTY_GUID


def is_int(value):
    return isinstance(value, int) and not isinstance(value, bool)


def compare_version(left, right):
    if not (valid_version(left) and valid_version(right)):
        raise Failed("UPDATE_VERSION_INVALID")
    first, second = ([int(part) for part in v.split(".")] + [0, 0, 0, 0] for v in (left, right))
    return (first[:4] > second[:4]) - (first[:4] < second[:4])


def sign(secret_hex, message):
    return hmac.new(bytes.fromhex(secret_hex), message.encode("utf-8"), hashlib.sha256).hexdigest()


def read_metadata(path, fields):
    """Camel-case members exactly as the plug-in writes them; duplicates, unknown members and
    anything above 16 KiB are refused."""
    try:
        with open(path, "rb") as stream:
            data = stream.read(MAX_METADATA_BYTES + 1)
        if not 0 < len(data) <= MAX_METADATA_BYTES:
            raise Failed("UPDATE_METADATA_INVALID")

        def unique(pairs):
            if len({name for name, _ in pairs}) != len(pairs):
                raise Failed("UPDATE_METADATA_INVALID")
            return dict(pairs)

        value = json.loads(data.decode("utf-8"), object_pairs_hook=unique)
    except (OSError, ValueError) as error:
        raise Failed("UPDATE_METADATA_INVALID") from error
    if not isinstance(value, dict) or set(value) != set(fields):
        raise Failed("UPDATE_METADATA_INVALID")
    return value


def read_enrollment(path):
    try:
        enrollment = read_metadata(path, ("schema", "id", "platform", "helperVersion", "secretHex"))
    except Failed as error:
        raise Failed("UPDATE_ENROLLMENT_INVALID") from error
    if not (is_int(enrollment["schema"]) and enrollment["schema"] == SCHEMA and valid_id(enrollment["id"])
            and enrollment["platform"] == "linux-docker" and valid_version(enrollment["helperVersion"])
            and valid_hash(enrollment["secretHex"])):
        raise Failed("UPDATE_ENROLLMENT_INVALID")
    return enrollment


def verify(request, enrollment, now):
    """The plug-in's ModuleUpdateProtocol.Verify: structure, then the MAC, then the age window of
    600 s back and 30 s ahead."""
    if not (is_int(request["schema"]) and request["schema"] == SCHEMA and valid_id(request["id"])
            and isinstance(request["enrollmentId"], str) and request["enrollmentId"].lower() == enrollment["id"].lower()
            and valid_version(request["targetVersion"]) and valid_hash(request["sha256"])
            and is_int(request["createdAtUnix"]) and request["createdAtUnix"] > 0):
        raise Failed("UPDATE_REQUEST_INVALID")
    payload = "\n".join(["fenmeno-plugin-update-v1", str(request["schema"]), request["id"].lower(),
                         request["enrollmentId"].lower(), request["targetVersion"], request["sha256"],
                         str(request["createdAtUnix"])])
    if not (valid_hash(request["mac"]) and hmac.compare_digest(sign(enrollment["secretHex"], payload), request["mac"])):
        raise Failed("UPDATE_REQUEST_AUTH_INVALID")
    if not now - 600 <= request["createdAtUnix"] <= now + 30:
        raise Failed("UPDATE_REQUEST_EXPIRED")


class Helper:
    def __init__(self, args):
        container, plugin_dir, bridge_dir, inbox, outbox, uid, gid, port = args
        self.container, self.plugin_dir, self.bridge_dir = container, plugin_dir, bridge_dir
        self.inbox, self.outbox = inbox, outbox
        self.uid, self.gid, self.port = int(uid), int(gid), int(port)
        if not 0 < self.port < 65536:
            raise ValueError("web-port")
        self.dll = os.path.join(plugin_dir, DLL_NAME)
        self.enrollment = None
        self.beat = 0.0

    def write(self, path, data):
        """Written under a temporary name and renamed, owned by the host's uid and gid."""
        temporary = path + ".tmp"
        with open(temporary, "wb") as stream:
            stream.write(data)
        os.chown(temporary, self.uid, self.gid)
        os.chmod(temporary, 0o644)
        os.replace(temporary, path)

    def heartbeat(self, force=False):
        if self.enrollment is None or (not force and time.monotonic() - self.beat < HEARTBEAT_SECONDS):
            return
        self.beat = time.monotonic()
        at = int(time.time())
        enrollment_id = self.enrollment["id"].lower()
        mac = sign(self.enrollment["secretHex"], f"fenmeno-plugin-update-heartbeat-v1\n{enrollment_id}\n{at}\n{HELPER_VERSION}")
        body = {"enrollmentId": enrollment_id, "atUnix": at, "helperVersion": HELPER_VERSION, "mac": mac}
        self.write(os.path.join(self.bridge_dir, "heartbeat.json"), json.dumps(body).encode("utf-8"))

    def report(self, state, code=""):
        at = datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
        body = {"id": self.id, "state": state, "targetVersion": self.version, "code": code, "atUtc": at}
        self.write(os.path.join(self.outbox, self.id + ".json"), json.dumps(body).encode("utf-8"))
        self.heartbeat(force=True)
        log(f"{self.id}: {state} {code}".rstrip())

    def pending(self):
        """Requests that have no status in the outbox yet."""
        for name in sorted(os.listdir(self.inbox)):
            if name.endswith(".json") and GUID.fullmatch(name[:-5]) and not os.path.exists(os.path.join(self.outbox, name)):
                yield name[:-5]

    def run(self):
        for request_id in self.pending():
            self.id, self.version = request_id, ""
            try:
                self.enrollment = read_enrollment(os.path.join(self.bridge_dir, "enrollment.json"))
                request = read_metadata(os.path.join(self.inbox, request_id + ".json"),
                                        ("schema", "id", "enrollmentId", "targetVersion", "sha256", "createdAtUnix", "mac"))
                if isinstance(request["targetVersion"], str) and len(request["targetVersion"]) <= 40:
                    self.version = request["targetVersion"]
                verify(request, self.enrollment, int(time.time()))
                if request["id"].lower() != request_id:
                    raise Failed("UPDATE_REQUEST_INVALID")
            except Failed as error:
                self.report("failed", error.code)
                continue
            self.update(request["sha256"])

    def step(self, state, code, action):
        self.report(state)
        try:
            return action()
        except Failed:
            raise
        except Exception as error:
            log(f"{self.id}: {state}: {error!r}")
            raise Failed(code) from error

    def update(self, sha256):
        try:
            dll = self.step("downloading", "UPDATE_DOWNLOAD_FAILED", self.download)
            self.step("checking", "UPDATE_HASH_MISMATCH", lambda: self.check(dll, sha256))
            self.step("draining", "UPDATE_DRAIN_FAILED", self.drain)
            self.step("stopping", "UPDATE_STOP_FAILED", lambda: self.docker("stop"))
        except Failed as error:
            self.report("failed", error.code)
            return
        self.replaced = False
        try:
            self.step("replacing", "UPDATE_REPLACE_FAILED", lambda: self.replace(dll))
            self.step("starting", "UPDATE_START_FAILED", lambda: self.docker("start"))
            found = self.step("verifying", "UPDATE_VERIFY_FAILED", self.manifest_version)
            if compare_version(found, self.version) != 0:
                raise Failed("UPDATE_VERIFY_FAILED")
        except Failed as error:
            self.rollback(error.code)
            return
        self.report("succeeded")

    def download(self):
        with NO_PROXY.open(DLL_URL, timeout=60) as response:
            data = response.read(MAX_DLL_BYTES + 1)
        if not 0 < len(data) <= MAX_DLL_BYTES:
            raise Failed("UPDATE_DOWNLOAD_FAILED")
        return data

    def check(self, data, sha256):
        if not hmac.compare_digest(hashlib.sha256(data).hexdigest(), sha256):
            raise Failed("UPDATE_HASH_MISMATCH")

    def drain(self):
        """The plug-in answers draining with inbox/<id>.drained once no grant is running."""
        deadline = time.monotonic() + DRAIN_SECONDS
        while time.monotonic() < deadline:
            if os.path.exists(os.path.join(self.inbox, self.id + ".drained")):
                return
            if os.path.exists(os.path.join(self.inbox, self.id + ".drain-failed")):
                raise Failed("UPDATE_DRAIN_FAILED")
            self.heartbeat()
            time.sleep(0.2)
        raise Failed("UPDATE_DRAIN_TIMEOUT")

    def docker(self, command):
        result = subprocess.run(["docker", command, self.container], stdout=subprocess.DEVNULL,
                                stderr=subprocess.PIPE, timeout=300, check=False)
        if result.returncode != 0:
            raise RuntimeError(f"docker {command}: {result.stderr.decode(errors='replace').strip()}")

    def replace(self, data):
        shutil.copy2(self.dll, self.dll + ".bak")
        self.write(self.dll + ".new", data)
        os.replace(self.dll + ".new", self.dll)
        self.replaced = True

    def manifest_version(self):
        """The version the restarted host reports, once it answers."""
        deadline = time.monotonic() + VERIFY_SECONDS
        while True:
            try:
                with NO_PROXY.open(f"http://127.0.0.1:{self.port}/api/fenmeno/manifest", timeout=5) as response:
                    version = json.loads(response.read(MAX_METADATA_BYTES * 4)).get("version")
                if valid_version(version):
                    return version
            except (OSError, ValueError, AttributeError):
                pass
            if time.monotonic() > deadline:
                raise Failed("UPDATE_VERIFY_FAILED")
            self.heartbeat()
            time.sleep(1)

    def rollback(self, code):
        """Puts the backup back and starts the host again; the host must answer with a version
        other than the target."""
        self.report("rolling_back", code)
        try:
            self.docker("stop")
            if self.replaced:
                shutil.copy2(self.dll + ".bak", self.dll + ".new")
                os.chown(self.dll + ".new", self.uid, self.gid)
                os.replace(self.dll + ".new", self.dll)
            self.docker("start")
            if compare_version(self.manifest_version(), self.version) == 0:
                raise Failed("UPDATE_ROLLBACK_FAILED")
        except Exception as error:
            log(f"{self.id}: rollback: {error!r}")
            self.report("recovery_required", "UPDATE_ROLLBACK_FAILED")
            return
        self.report("rolled_back", code)


def main(argv):
    if len(argv) != 8:
        print(__doc__.strip().splitlines()[-1], file=sys.stderr)
        return 2
    try:
        helper = Helper(argv)
    except ValueError:
        print("uid, gid and web-port must be numbers", file=sys.stderr)
        return 2
    helper.run()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
