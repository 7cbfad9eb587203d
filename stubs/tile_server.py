#!/usr/bin/env python3
"""Stand-in for the map tile server, which these machines cannot reach.

It answers GET .../USGSImageryOnly/MapServer/tile/{z}/{y}/{x} and
GET .../USGSTopo/MapServer/tile/{z}/{y}/{x} with a 256x256 PNG computed from the
layer, z, y and x: a colour for each layer that darkens with z, a checkerboard by
x + y, and the tile's edge drawn. Anything else gets 404. It serves 127.0.0.1 only.

    python3 stubs/tile_server.py PORT
"""
import re
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SIZE = 256
LAYERS = {"USGSImageryOnly": (40, 110, 190), "USGSTopo": (200, 150, 70)}
TILE_PATH = re.compile(r"/(USGSImageryOnly|USGSTopo)/MapServer/tile/(\d+)/(\d+)/(\d+)$")


def png(width, height, rows):
    def chunk(kind, data):
        body = kind + data
        return struct.pack(">I", len(data)) + body + struct.pack(">I", zlib.crc32(body) & 0xFFFFFFFF)

    raw = b"".join(b"\x00" + row for row in rows)
    header = struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def tile(layer, z, y, x):
    shade = max(0.35, 1.0 - 0.06 * z) * (1.0 if (x + y) % 2 == 0 else 0.7)
    fill = bytes(int(c * shade) for c in LAYERS[layer])
    edge = bytes((250, 250, 250))
    edge_row = edge * SIZE
    inner_row = edge * 2 + fill * (SIZE - 4) + edge * 2
    return png(SIZE, SIZE, [edge_row if r < 2 or r >= SIZE - 2 else inner_row for r in range(SIZE)])


class TileHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        match = TILE_PATH.search(self.path.split("?", 1)[0])
        if not match:
            self.send_error(404)
            return
        layer, z, y, x = match.group(1), int(match.group(2)), int(match.group(3)), int(match.group(4))
        body = tile(layer, z, y, x)
        self.send_response(200)
        self.send_header("Content-Type", "image/png")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), TileHandler).serve_forever()
