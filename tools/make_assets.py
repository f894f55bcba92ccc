#!/usr/bin/env python3
"""Writes the doll's placeholder assets: src/Assets/doll.bin in the format DollData.Read reads,
and the five silent sounds in src/Audio/. Run from the repository's root."""
import math
import struct

# name, parent, rest position, box size, box centre (in the bone's space), material
# Materials: 0 wood, 1 shoe, 2 head, 3 pin.
BONES = [
    ("Hips", -1, (0, 1.0, 0), (0.34, 0.2, 0.2), (0, 0, 0), 0),
    ("Spine", 0, (0, 0.1, 0), (0.36, 0.5, 0.22), (0, 0.25, 0), 0),
    ("Neck", 1, (0, 0.55, 0), (0.08, 0.12, 0.08), (0, 0.05, 0), 0),
    ("HeadPivot", 2, (0, 0.1, 0), (0.28, 0.32, 0.28), (0, 0.16, 0), 2),
    ("ShoulderL", 1, (-0.22, 0.48, 0), (0.08, 0.08, 0.08), (0, 0, 0), 3),
    ("UpperArmL", 4, (-0.04, 0, 0), (0.09, 0.32, 0.09), (0, -0.16, 0), 0),
    ("ForearmL", 5, (0, -0.32, 0), (0.08, 0.3, 0.08), (0, -0.15, 0), 0),
    ("HandL", 6, (0, -0.3, 0), (0.08, 0.1, 0.04), (0, -0.05, 0), 0),
    ("ShoulderR", 1, (0.22, 0.48, 0), (0.08, 0.08, 0.08), (0, 0, 0), 3),
    ("UpperArmR", 8, (0.04, 0, 0), (0.09, 0.32, 0.09), (0, -0.16, 0), 0),
    ("ForearmR", 9, (0, -0.32, 0), (0.08, 0.3, 0.08), (0, -0.15, 0), 0),
    ("HandR", 10, (0, -0.3, 0), (0.08, 0.1, 0.04), (0, -0.05, 0), 0),
    ("LegL", 0, (-0.1, -0.1, 0), (0.11, 0.82, 0.11), (0, -0.41, 0), 0),
    ("FootL", 12, (0, -0.82, 0), (0.12, 0.08, 0.24), (0, -0.04, 0.05), 1),
    ("LegR", 0, (0.1, -0.1, 0), (0.11, 0.82, 0.11), (0, -0.41, 0), 0),
    ("FootR", 14, (0, -0.82, 0), (0.12, 0.08, 0.24), (0, -0.04, 0.05), 1),
]
INDEX = {b[0]: i for i, b in enumerate(BONES)}


def s(t, period=1.0):
    return math.sin(2 * math.pi * t / period)


def ramp(t, length):
    return min(1.0, t / length)


# Each pose gives (hips height offset, {bone: (pitch, roll)} in degrees) at time t.
def idle(t):
    return 0.01 * s(t, 2), {"Spine": (2 * s(t, 2), 0)}


def walk(t, a=25):
    return 0.03 * abs(s(t)), {"LegL": (a * s(t), 0), "LegR": (-a * s(t), 0),
                              "UpperArmL": (-0.8 * a * s(t), 0), "UpperArmR": (0.8 * a * s(t), 0)}


def run(t):
    hips, pose = walk(t, 45)
    pose["Spine"] = (12, 0)
    return hips, pose


def alert(t):
    k = ramp(t, 0.2)
    return 0, {"Spine": (-8 * k, 0), "UpperArmL": (-30 * k, -20 * k), "UpperArmR": (-30 * k, 20 * k)}


def twerk(t):
    return -0.1 + 0.06 * s(t, 0.5), {"Spine": (35 + 8 * s(t, 0.5), 0), "LegL": (-25, 0), "LegR": (-25, 0),
                                      "UpperArmL": (-40, 0), "UpperArmR": (-40, 0)}


def point(t):
    return 0, {"UpperArmR": (-90 * ramp(t, 0.25), 0)}


def reach(t):
    k = ramp(t, 0.3)
    return 0, {"UpperArmL": (-80 * k, 0), "UpperArmR": (-80 * k, 0)}


def attack(t):
    return 0, {"UpperArmL": (-70 + 60 * s(t, 0.25), 0), "UpperArmR": (-70 - 60 * s(t, 0.25), 0),
               "ForearmL": (-30, 0), "ForearmR": (-30, 0)}


def grab(t):
    k = ramp(t, 0.45)
    return 0, {"UpperArmL": (-160 * k, 0), "UpperArmR": (-160 * k, 0)}


def carry(t):
    return 0.02 * s(t, 0.5), {"UpperArmL": (-170, 0), "UpperArmR": (-170, 0)}


def throw(t):
    k = ramp(t, 0.4)
    return 0, {"UpperArmL": (-170 + 130 * k, 0), "UpperArmR": (-170 + 130 * k, 0), "Spine": (20 * k, 0)}


def death(t):
    k = ramp(t, 1.0)
    return -0.55 * k, {"Spine": (80 * k, 0), "LegL": (-85 * k, 0), "LegR": (-85 * k, 0), "HeadPivot": (30 * k, 0)}


# name, length, loop, pose, events (time, kind, arg): kind 2 a strike, kind 3 the throw's release
CLIPS = [
    ("idle", 2.0, True, idle, []),
    ("walk", 1.0, True, walk, []),
    ("run", 1.0, True, run, []),
    ("alert", 0.35, False, alert, []),
    ("twerk", 1.0, True, twerk, []),
    ("point", 1.0, False, point, []),
    ("reach", 0.5, False, reach, []),
    ("attack", 1.0, False, attack, [(0.15, 2, 0), (0.4, 2, 1), (0.65, 2, 0), (0.9, 2, 1)]),
    ("grab", 0.6, False, grab, []),
    ("carry", 1.0, False, carry, []),
    ("throw", 0.8, False, throw, [(0.35, 3, 0)]),
    ("death", 1.5, False, death, []),
]
FPS = 20.0


def quaternion(pitch, roll):
    # Unity's Euler(pitch, 0, roll): roll about Z first, then pitch about X.
    hx, hz = math.radians(pitch) / 2, math.radians(roll) / 2
    sx, cx, sz, cz = math.sin(hx), math.cos(hx), math.sin(hz), math.cos(hz)
    return (sx * cz, -sx * sz, cx * sz, cx * cz)


def box(size, centre):
    positions, normals, uvs, indices = [], [], [], []
    for axis in range(3):
        for sign in (1, -1):
            u, v = [a for a in range(3) if a != axis]
            base = len(positions) // 3
            for du, dv in ((-1, -1), (1, -1), (1, 1), (-1, 1)):
                p = [0.0, 0.0, 0.0]
                p[axis], p[u], p[v] = sign * size[axis] / 2, du * size[u] / 2, dv * size[v] / 2
                positions += [p[i] + centre[i] for i in range(3)]
                n = [0.0, 0.0, 0.0]
                n[axis] = float(sign)
                normals += n
                uvs += [(du + 1) / 2, (dv + 1) / 2]
            quad = (0, 1, 2, 0, 2, 3) if sign > 0 else (0, 2, 1, 0, 3, 2)
            indices += [base + i for i in quad]
    return positions, normals, uvs, indices


def string(text):
    data = text.encode("utf-8")
    return struct.pack("<H", len(data)) + data


def floats(values):
    return struct.pack("<%df" % len(values), *values)


def doll():
    out = b"OGWD" + struct.pack("<I", 1) + struct.pack("<I", len(BONES))
    for name, parent, rest, _, _, _ in BONES:
        out += string(name) + struct.pack("<i", parent) + floats(rest)
    out += struct.pack("<I", len(BONES))
    for i, (_, _, _, size, centre, material) in enumerate(BONES):
        positions, normals, uvs, indices = box(size, centre)
        out += struct.pack("<iiII", i, material, len(positions) // 3, len(indices))
        out += floats(positions) + floats(normals) + floats(uvs) + struct.pack("<%di" % len(indices), *indices)
    out += struct.pack("<I", len(CLIPS))
    for name, length, loop, pose, events in CLIPS:
        # A looping clip's last frame blends back into frame 0, so it holds one frame less.
        frames = int(round(length * FPS)) + (0 if loop else 1)
        out += string(name) + struct.pack("<ffII", length, FPS, 1 if loop else 0, frames)
        for frame in range(frames):
            hips, rotations = pose(frame / FPS)
            rest = BONES[0][2]
            out += floats((rest[0], rest[1] + hips, rest[2]))
            for bone in BONES:
                out += floats(quaternion(*rotations.get(bone[0], (0, 0))))
        out += struct.pack("<I", len(events))
        for time, kind, arg in events:
            out += struct.pack("<fii", time, kind, arg)
    return out


def silence(seconds=0.25, rate=22050):
    data = bytes(2 * int(seconds * rate))
    return (b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVE"
            + b"fmt " + struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16)
            + b"data" + struct.pack("<I", len(data)) + data)


if __name__ == "__main__":
    with open("src/Assets/doll.bin", "wb") as f:
        f.write(doll())
    for sound in ("step", "attack", "death", "grab", "walking"):
        with open("src/Audio/%s.wav" % sound, "wb") as f:
            f.write(silence())
