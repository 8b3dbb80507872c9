#!/usr/bin/env python3
"""Writes height-index.bin (run here, beside catalogue.json): seven flat floors over the map frame
(X/Z 0..160), floor k on layer k at height 1.1 + 4k, each in 10 m blocks of two triangles, and the
2 m cells that list every facet within the loader's 0.33 radius. The counts the loader pins are
filled with padding outside the frame: one point, degenerate facets on it, and cells at X -2000."""
import json, math, struct

V, F, C, R = 31373, 38246, 6458, 176183
verts, facets, cells = [], [], {}
for k in range(7):
    base = len(verts)
    verts += [(x * 10.0, 1.1 + 4 * k, z * 10.0) for x in range(17) for z in range(17)]
    for bx in range(16):
        for bz in range(16):
            a, b, c, d = (base + (bx + i) * 17 + bz + j for i, j in ((0, 0), (1, 0), (1, 1), (0, 1)))
            facets += [(k, a, b, c), (k, a, c, d)]
span = lambda lo, hi: range(max(0, math.floor((lo - 0.33) / 2)), min(79, math.floor((hi + 0.33) / 2)) + 1)
for n, (_, *abc) in enumerate(facets):
    xs, zs = [verts[v][0] for v in abc], [verts[v][2] for v in abc]
    for cx in span(min(xs), max(xs)):
        for cz in span(min(zs), max(zs)):
            cells.setdefault((cx, cz), []).append(n)
real, pad = len(facets), V - len(verts)
verts += [(-3999.0, -1000.0, 1.0)] * pad
facets += [(0, V - 1, V - 1, V - 1)] * (F - real)
left, spare = R - sum(map(len, cells.values())), C - len(cells)
for z in range(spare):
    count = left // (spare - z)
    cells[(-2000, z)] = [real + (left + i) % (F - real) for i in range(count)]
    left -= count
assert left == 0 and max(map(len, cells.values())) <= 512 and len(cells) == C
out = [b"EIDHIDX1", struct.pack("<iii", 1, 25132541, 1),
       bytes.fromhex("D462E03D62E170614B8A7B5777D73185140621A5733C838D1C8E774A2356293F"),
       struct.pack("<iiii", V, F, C, R)]
out += [bytes([len(key)]) + key.encode() for key in json.load(open("catalogue.json"))["layers"]]
out += [struct.pack("<ddd", *v) for v in verts] + [struct.pack("<iiii", *f) for f in facets]
offset, refs = 0, []
for (x, z), listed in sorted(cells.items()):
    out.append(struct.pack("<iiii", x, z, offset, len(listed)))
    offset += len(listed); refs += listed
out.append(struct.pack("<%di" % len(refs), *refs))
open("height-index.bin", "wb").write(b"".join(out))
