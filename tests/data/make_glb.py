"""Writes the sample .glb files the tests and the README's walk-through import.

two_meshes.glb: two meshes ("Quad" with a textured material, "Tri" with a plain red one).
node_transform.glb: one triangle with a vertex at its node's origin, the node translated by (1, 2, 3) m.
upright.glb: one larger triangle, standing upright.
Usage: python3 make_glb.py OUTPUT_DIR
"""
import json, os, struct, sys, zlib


def png(w, h, rgba):
    raw = b''.join(b'\0' + bytes(rgba) * w for _ in range(h))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 6, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b''))


class Glb:
    def __init__(self):
        self.bin = b''
        self.doc = {"asset": {"version": "2.0"}, "buffers": [], "bufferViews": [], "accessors": [],
                    "meshes": [], "nodes": [], "scenes": [{"nodes": []}], "scene": 0, "materials": []}

    def view(self, data):
        self.bin += b'\0' * (-len(self.bin) % 4)
        self.doc["bufferViews"].append({"buffer": 0, "byteOffset": len(self.bin), "byteLength": len(data)})
        self.bin += data
        return len(self.doc["bufferViews"]) - 1

    def accessor(self, values, kind, size):
        fmt, ctype = ('f', 5126) if kind != 'SCALAR' else ('I', 5125)
        acc = {"bufferView": self.view(struct.pack('<%d%s' % (len(values), fmt), *values)),
               "componentType": ctype, "count": len(values) // size, "type": kind}
        if kind == 'VEC3':
            acc["min"] = [min(values[i::3]) for i in range(3)]
            acc["max"] = [max(values[i::3]) for i in range(3)]
        self.doc["accessors"].append(acc)
        return len(self.doc["accessors"]) - 1

    def mesh(self, name, positions, indices, material, uvs=None, node=None):
        attributes = {"POSITION": self.accessor(positions, 'VEC3', 3)}
        if uvs:
            attributes["TEXCOORD_0"] = self.accessor(uvs, 'VEC2', 2)
        prim = {"attributes": attributes, "indices": self.accessor(indices, 'SCALAR', 1), "material": material}
        self.doc["meshes"].append({"name": name, "primitives": [prim]})
        self.doc["nodes"].append(dict(node or {}, mesh=len(self.doc["meshes"]) - 1))
        self.doc["scenes"][0]["nodes"].append(len(self.doc["nodes"]) - 1)

    def write(self, path):
        self.bin += b'\0' * (-len(self.bin) % 4)
        self.doc["buffers"] = [{"byteLength": len(self.bin)}]
        js = json.dumps(self.doc).encode()
        js += b' ' * (-len(js) % 4)
        body = struct.pack('<II', len(js), 0x4E4F534A) + js + struct.pack('<II', len(self.bin), 0x004E4942) + self.bin
        with open(path, 'wb') as f:
            f.write(struct.pack('<III', 0x46546C67, 2, 12 + len(body)) + body)


out = sys.argv[1] if len(sys.argv) > 1 else '.'
os.makedirs(out, exist_ok=True)

g = Glb()
g.doc["images"] = [{"bufferView": g.view(png(4, 4, (0, 128, 255, 255))), "mimeType": "image/png"}]
g.doc["textures"] = [{"source": 0}]
g.doc["materials"] = [{"name": "Blue", "pbrMetallicRoughness": {"baseColorTexture": {"index": 0}}},
                      {"name": "Red", "pbrMetallicRoughness": {"baseColorFactor": [1, 0, 0, 1]}}]
g.mesh("Quad", [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0], [0, 1, 2, 0, 2, 3], 0, uvs=[0, 0, 1, 0, 1, 1, 0, 1])
g.mesh("Tri", [2, 0, 0, 3, 0, 0, 2, 0, 1], [0, 1, 2], 1)
g.write(os.path.join(out, 'two_meshes.glb'))

g = Glb()
g.doc["materials"] = [{"name": "Grey"}]
g.mesh("Moved", [0, 0, 0, 1, 0, 0, 0, 1, 0], [0, 1, 2], 0, node={"translation": [1, 2, 3]})
g.write(os.path.join(out, 'node_transform.glb'))

g = Glb()
g.doc["materials"] = [{"name": "Grey"}]
g.mesh("Upright", [0, 0, 0, 2, 0, 0, 0, 2, 0], [0, 1, 2], 0)
g.write(os.path.join(out, 'upright.glb'))
