#!/usr/bin/env python3
# Stand-in for the plug-in's Windows hardware sampler (FenmeNo.HardwareTelemetry.exe), which the
# plug-in copies to a client PC and runs there. This script measures the machine it runs on:
# CPU load from /proc/stat over a short interval, memory from /proc/meminfo, disks from statvfs
# (the root file system is reported as C:), and temperatures from /sys/class/thermal where
# present, else null. It writes one camelCase HostMetricSample JSON document to --output, within
# the plug-in store's limits, and exits 0.
#
# Usage: hardware_sampler.py --output "<path>" --profile basic|cpu|gpu|cpu-gpu [--auto-prepare]
import argparse
import glob
import json
import os
import platform
import socket
import time


def cpu_times():
    with open("/proc/stat") as stat:
        values = [int(v) for v in stat.readline().split()[1:]]
    idle = values[3] + (values[4] if len(values) > 4 else 0)
    return sum(values), idle


def cpu_load(interval=0.5):
    total1, idle1 = cpu_times()
    time.sleep(interval)
    total2, idle2 = cpu_times()
    busy = (total2 - total1) - (idle2 - idle1)
    return round(min(100.0, max(0.0, 100.0 * busy / max(1, total2 - total1))), 1)


def meminfo():
    values = {}
    with open("/proc/meminfo") as info:
        for line in info:
            name, _, rest = line.partition(":")
            values[name] = int(rest.split()[0]) * 1024
    total = values["MemTotal"]
    available = values.get("MemAvailable", values.get("MemFree", 0))
    return total - min(total, available), total


def disks():
    """Real block-device file systems, one per device, the root first as C:."""
    seen, result = set(), []
    with open("/proc/mounts") as mounts:
        entries = [line.split()[:2] for line in mounts]
    entries.sort(key=lambda entry: entry[1] != "/")
    for device, mount in entries:
        if not device.startswith("/dev/") and mount != "/":
            continue
        try:
            stats = os.statvfs(mount)
            device_id = os.stat(mount).st_dev
        except OSError:
            continue
        total = stats.f_blocks * stats.f_frsize
        if device_id in seen or total <= 0:
            continue
        seen.add(device_id)
        free = min(total, stats.f_bfree * stats.f_frsize)
        result.append({"id": "C:" if mount == "/" else mount, "name": mount, "totalBytes": total,
                       "freeBytes": free, "temperatureC": None})
    return result[:32]


def cpu_temperature():
    readings = []
    for zone in glob.glob("/sys/class/thermal/thermal_zone*"):
        try:
            with open(os.path.join(zone, "temp")) as temp:
                value = int(temp.read().strip()) / 1000.0
            with open(os.path.join(zone, "type")) as kind:
                name = kind.read().strip().lower()
        except (OSError, ValueError):
            continue
        if 0 <= value <= 150:
            readings.append((any(k in name for k in ("cpu", "pkg", "core", "soc")), value))
    preferred = [value for is_cpu, value in readings if is_cpu] or [value for _, value in readings]
    return round(max(preferred), 1) if preferred else None


def first_line(path, prefix=None):
    try:
        with open(path) as source:
            for line in source:
                if prefix is None:
                    return line.strip().strip("\x00") or None
                if line.startswith(prefix):
                    return line.split("=", 1)[1].strip().strip('"') if "=" in line else line.split(":", 1)[1].strip()
    except OSError:
        pass
    return None


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--output", required=True)
    parser.add_argument("--profile", required=True, choices=["basic", "cpu", "gpu", "cpu-gpu"])
    parser.add_argument("--auto-prepare", action="store_true")
    args = parser.parse_args()

    load = cpu_load()
    used, total = meminfo()
    volumes = disks()
    temperature = cpu_temperature()
    sample = {
        "cpuTemperatureC": temperature,
        "cpuLoadPercent": load,
        "memoryUsedBytes": used,
        "memoryTotalBytes": total,
        "diskUsedBytes": sum(d["totalBytes"] - d["freeBytes"] for d in volumes),
        "diskTotalBytes": sum(d["totalBytes"] for d in volumes),
        "hardware": {
            "cpuName": first_line("/proc/cpuinfo", "model name"),
            "osName": first_line("/etc/os-release", "PRETTY_NAME=") or platform.system(),
            "machineName": socket.gethostname()[:256],
            "boardName": first_line("/sys/class/dmi/id/board_name") or first_line("/proc/device-tree/model"),
        },
        "gpus": [],
        "disks": volumes,
        "source": "linux-stand-in",
        "sensorStatus": "profile=%s; autoPrepare=%s; thermalZones=%s" % (
            args.profile, "yes" if args.auto_prepare else "no", "yes" if temperature is not None else "none"),
        "sources": {"cpuLoadPercent": "/proc/stat", "memoryUsedBytes": "/proc/meminfo", "diskUsedBytes": "statvfs"},
    }
    if temperature is not None:
        sample["sources"]["cpuTemperatureC"] = "/sys/class/thermal"
    data = json.dumps(sample, separators=(",", ":")).encode()
    if len(data) > 65536:
        raise SystemExit("sample exceeds 64 KiB")
    with open(args.output, "wb") as output:
        output.write(data)


if __name__ == "__main__":
    main()
