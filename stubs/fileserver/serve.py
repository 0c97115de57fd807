#!/usr/bin/env python3
"""Stand-in for the game's file server, which does not exist here.

Serves a tree over HTTP on 127.0.0.1 at the given port, and writes update.info (one file a line:
update path with backslashes, size, md5) for each of its folders FullUpdate/, MiniUpdate/,
windows/ and macos/, at start and again whenever one is asked for, so a file changed in the tree
is seen at once. Without a tree of its own it makes one from sample/: the sample game.

    python3 stubs/fileserver/serve.py PORT [TREE]
"""
import hashlib, http.server, os, shutil, sys

HERE = os.path.dirname(os.path.abspath(__file__))
FOLDERS = ("FullUpdate", "MiniUpdate", "windows", "macos")


def write_manifest(folder):
    lines = []
    for top, dirs, files in os.walk(folder):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(top, name)
            rel = os.path.relpath(path, folder)
            if rel == "update.info":
                continue
            with open(path, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            lines.append("%s\t%d\t%s\n" % (rel.replace(os.sep, "\\"), os.path.getsize(path), md5))
    with open(os.path.join(folder, "update.info"), "w", encoding="utf-8", newline="") as f:
        f.writelines(lines)


def make_tree(tree):
    """The sample game: the full game and the files of the mini update; no launcher update."""
    sample = os.path.join(HERE, "sample")
    for folder in ("FullUpdate", "MiniUpdate"):
        shutil.copytree(sample, os.path.join(tree, folder), dirs_exist_ok=True)
    os.remove(os.path.join(tree, "MiniUpdate", "Data", "Maps.7z"))
    for folder in FOLDERS:
        os.makedirs(os.path.join(tree, folder), exist_ok=True)
    os.chmod(os.path.join(tree, "FullUpdate", "fenrevik"), 0o755)


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = self.translate_path(self.path)
        if os.path.basename(path) == "update.info" and os.path.isdir(os.path.dirname(path)):
            write_manifest(os.path.dirname(path))
        super().do_GET()


def main():
    port = int(sys.argv[1])
    tree = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "tree"))
    if not os.path.isdir(tree):
        make_tree(tree)
    for folder in FOLDERS:
        os.makedirs(os.path.join(tree, folder), exist_ok=True)
        write_manifest(os.path.join(tree, folder))
    os.chdir(tree)
    print("serving %s on http://127.0.0.1:%d" % (tree, port), flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
