#!/usr/bin/env python3
"""Stand-in for the launcher's update server (BASE_URL in src/MainForm.cs).

python3 stubs/update-server.py FOLDER [PORT] serves on 127.0.0.1 (port 8000 unless given), under
/update/: version.txt as FOLDER holds it; filelist.txt, a line "SHA-256 TAB path" for every other
file under FOLDER; zips/<path>.zip, a zip holding that one file under its path. FOLDER is read on
every request.
"""
import hashlib, io, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import unquote

FOLDER = sys.argv[1]


def served_files():
    for folder, _, names in os.walk(FOLDER):
        for name in names:
            rel = os.path.relpath(os.path.join(folder, name), FOLDER).replace(os.sep, '/')
            if rel != 'version.txt':
                yield rel


def read(rel):
    with open(os.path.join(FOLDER, rel), 'rb') as f:
        return f.read()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(self.path.split('?')[0])
        body = None
        if path == '/update/version.txt':
            body = read('version.txt')
        elif path == '/update/filelist.txt':
            body = ''.join('%s\t%s\n' % (hashlib.sha256(read(rel)).hexdigest(), rel) for rel in sorted(served_files())).encode()
        elif path.startswith('/update/zips/') and path.endswith('.zip') and path[13:-4] in set(served_files()):
            buffer = io.BytesIO()
            with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as z:
                z.writestr(path[13:-4], read(path[13:-4]))
            body = buffer.getvalue()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 8000), Handler).serve_forever()
