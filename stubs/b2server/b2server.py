#!/usr/bin/env python3
"""Stand-in of the BackBlaze B2 native API (v1), for tests and local runs only: not BackBlaze's code.

It answers only the calls that 007_CloudInteractionManager's BackBlaze client makes:
b2_authorize_account, b2_list_buckets, b2_update_bucket, b2_get_upload_url and the upload address,
b2_start_large_file, b2_get_upload_part_url and the part address, b2_finish_large_file,
b2_cancel_large_file, b2_list_unfinished_large_files, b2_list_parts, b2_list_file_names,
b2_delete_file_version and the download by name (/file/BUCKET/NAME, with Range).
Buckets (made from --bucket) and file versions are kept on disk under --data. Requests are checked
against the key id and application key it was started with, and against the key's capabilities.
SHA-1 sums sent with uploads and part lists are checked against the bytes received.
Python 3 standard library only. Start: python3 b2server.py --data DIR --port PORT --bucket NAME.
"""
import argparse
import base64
import hashlib
import json
import mimetypes
import os
import re
import shutil
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote_plus, urlsplit

ALL_CAPABILITIES = ["listKeys", "writeKeys", "deleteKeys", "listBuckets", "writeBuckets", "deleteBuckets",
                    "listFiles", "readFiles", "shareFiles", "writeFiles", "deleteFiles"]
BUCKET_NAME = re.compile(r"^[A-Za-z0-9-]{6,63}$")
FILE_ID = re.compile(r"^4_z([0-9a-f]{24})_f[0-9a-f]{32}$")
MAX_PART_SIZE = 5 * 1024 ** 3
CHUNK = 1 << 20


class B2Error(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def bad_request(message):
    return B2Error(400, "bad_request", message)


def now_ms():
    return int(time.time() * 1000)


def read_json(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def write_json(path, value):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(value, f)
    os.replace(tmp, path)


class Store:
    """Buckets as folders data/NAME: bucket.json, files/ID.bin + ID.json (finished versions),
    large/ID/ (unfinished large files: meta.json, part numbers as N.bin + N.json)."""

    def __init__(self, root, account_id, bucket_names):
        self.root, self.account_id, self.lock = root, account_id, threading.RLock()
        os.makedirs(root, exist_ok=True)
        for name in bucket_names:
            if not BUCKET_NAME.match(name):
                raise SystemExit("invalid bucket name (6-63 letters, digits, '-'): " + name)
            folder = os.path.join(root, name)
            if not os.path.exists(os.path.join(folder, "bucket.json")):
                for sub in ("files", "large"):
                    os.makedirs(os.path.join(folder, sub), exist_ok=True)
                write_json(os.path.join(folder, "bucket.json"), {
                    "bucketId": uuid.uuid4().hex[:24], "bucketName": name, "bucketType": "allPrivate",
                    "bucketInfo": {}, "lifecycleRules": [], "revision": 1})

    def buckets(self):
        result = []
        for name in sorted(os.listdir(self.root)):
            path = os.path.join(self.root, name, "bucket.json")
            if BUCKET_NAME.match(name) and os.path.exists(path):
                result.append(read_json(path))
        return result

    def bucket_json(self, bucket):
        return dict(bucket, accountId=self.account_id, corsRules=[])

    def bucket_by_id(self, bucket_id):
        found = [b for b in self.buckets() if b["bucketId"] == bucket_id]
        if not found:
            raise bad_request("Invalid bucketId: %s" % bucket_id)
        return found[0]

    def folder(self, bucket, *parts):
        return os.path.join(self.root, bucket["bucketName"], *parts)

    def bucket_of_file(self, file_id):
        match = FILE_ID.match(file_id or "")
        if not match:
            raise bad_request("Invalid fileId: %s" % file_id)
        return self.bucket_by_id(match.group(1))

    def versions(self, bucket):
        folder = self.folder(bucket, "files")
        result = []
        for n in (n for n in os.listdir(folder) if n.endswith(".json")):
            try:
                result.append(read_json(os.path.join(folder, n)))
            except FileNotFoundError:  # deleted meanwhile
                pass
        return result

    def latest(self, bucket):
        """Newest version of each name, sorted by name (as b2_list_file_names lists them)."""
        newest = {}
        for v in self.versions(bucket):
            if v["fileName"] not in newest or v["uploadNs"] > newest[v["fileName"]]["uploadNs"]:
                newest[v["fileName"]] = v
        return [newest[n] for n in sorted(newest, key=lambda n: n.encode("utf-8"))]

    def unfinished(self, file_id):
        bucket = self.bucket_of_file(file_id)
        folder = self.folder(bucket, "large", file_id)
        if not os.path.exists(os.path.join(folder, "meta.json")):
            raise bad_request("No active upload for: %s" % file_id)
        return bucket, folder, read_json(os.path.join(folder, "meta.json"))


def file_json(meta, listing=False):
    out = {k: meta[k] for k in ("accountId", "bucketId", "contentLength", "contentSha1", "contentType",
                                "fileId", "fileInfo", "fileName", "uploadTimestamp")}
    out["action"] = "upload"
    if listing:
        out["size"] = meta["contentLength"]
    return out


def check_file_name(name):
    if not name or len(name.encode("utf-8")) > 1024 or name.startswith("/") or "//" in name \
            or any(ord(c) < 32 or ord(c) == 127 for c in name):
        raise bad_request("Invalid file name: %r" % name)
    return name


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "b2-stand-in"

    # ---- plumbing -------------------------------------------------------------------------
    def log_message(self, fmt, *args):
        if self.server.options.verbose:
            sys.stderr.write("b2server: " + (fmt % args) + "\n")

    def send_json(self, value, status=200):
        body = json.dumps(value).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json;charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def content_length(self):
        length = self.headers.get("Content-Length")
        if length is None or not length.isdigit():
            raise bad_request("Content-Length header is required")
        return int(length)

    def body_to_file(self, path):
        """Reads the whole body into path and returns (length, sha1 hex)."""
        remaining, digest = self.content_length(), hashlib.sha1()
        self.body_read = True
        with open(path, "wb") as f:
            while remaining:
                chunk = self.rfile.read(min(CHUNK, remaining))
                if not chunk:
                    raise bad_request("body shorter than Content-Length")
                digest.update(chunk)
                f.write(chunk)
                remaining -= len(chunk)
        return os.path.getsize(path), digest.hexdigest()

    def drain(self):
        if not getattr(self, "body_read", False):
            self.body_read = True
            remaining = int(self.headers.get("Content-Length") or 0)
            while remaining > 0:
                chunk = self.rfile.read(min(CHUNK, remaining))
                if not chunk:
                    break
                remaining -= len(chunk)

    def handle_call(self, method):
        self.body_read = False
        try:
            try:
                method()
            finally:
                self.drain()
        except (BrokenPipeError, ConnectionResetError):
            self.close_connection = True
        except B2Error as e:
            self.send_json({"status": e.status, "code": e.code, "message": e.message}, e.status)
        except Exception as e:  # a fault of the stand-in itself
            self.send_json({"status": 500, "code": "internal_error", "message": repr(e)}, 500)

    def require(self, token, capability=None):
        if self.headers.get("Authorization") != token:
            raise B2Error(401, "bad_auth_token", "Invalid authorization token")
        if capability and capability not in self.server.options.capabilities:
            raise B2Error(401, "unauthorized", "not entitled: key lacks capability %s" % capability)

    def require_account(self, capability):
        self.require(self.server.token("account"), capability)

    def json_body(self):
        length = self.content_length()
        self.body_read = True
        try:
            value = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
        except ValueError as e:
            raise B2Error(400, "bad_json", "Invalid JSON: %s" % e)
        if not isinstance(value, dict):
            raise B2Error(400, "bad_json", "JSON object expected")
        return value

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/b2api/v1/b2_authorize_account":
            self.handle_call(self.authorize_account)
        elif path.startswith("/file/"):
            self.handle_call(self.download_by_name)
        else:
            self.handle_call(self.no_such_call)

    def do_POST(self):
        path = urlsplit(self.path).path
        call = path[len("/b2api/v1/"):] if path.startswith("/b2api/v1/") else ""
        name, _, rest = call.partition("/")
        if name == "b2_upload_file" and rest:
            self.handle_call(lambda: self.upload_file(rest))
        elif name == "b2_upload_part" and rest:
            self.handle_call(lambda: self.upload_part(rest))
        elif not rest and name in JSON_CALLS:
            self.handle_call(lambda: self.send_json(JSON_CALLS[name](self, self.checked_store(name))))
        else:
            self.handle_call(self.no_such_call)

    def no_such_call(self):
        raise B2Error(404, "not_found", "no such call: %s %s" % (self.command, urlsplit(self.path).path))

    def checked_store(self, name):
        self.require_account(CAPABILITY[name])
        return self.server.store

    # ---- calls --------------------------------------------------------------------------
    def authorize_account(self):
        options, header = self.server.options, self.headers.get("Authorization") or ""
        try:
            key_id, _, key = base64.b64decode(header[len("Basic "):]).decode("utf-8").partition(":") \
                if header.startswith("Basic ") else ("", "", "")
        except ValueError:
            key_id, key = "", ""
        if key_id != options.key_id or key != options.application_key:
            raise B2Error(401, "unauthorized", "invalid key id or application key")
        self.send_json({
            "accountId": options.key_id, "authorizationToken": self.server.token("account"),
            "apiUrl": self.server.base_url, "downloadUrl": self.server.base_url,
            "recommendedPartSize": options.recommended_part_size, "minimumPartSize": options.recommended_part_size,
            "absoluteMinimumPartSize": options.min_part_size,
            "allowed": {"capabilities": options.capabilities, "bucketId": None, "bucketName": None, "namePrefix": None}})

    def upload_file(self, bucket_id):
        store = self.server.store
        bucket = store.bucket_by_id(bucket_id)
        self.require(self.server.token("upload", bucket_id), "writeFiles")
        name = check_file_name(unquote_plus(self.headers.get("X-Bz-File-Name") or ""))
        file_id = "4_z%s_f%s" % (bucket_id, uuid.uuid4().hex)
        data = store.folder(bucket, "files", file_id + ".bin")
        try:
            length, sha1 = self.body_to_file(data)
            sha1 = self.check_sha1(sha1)
            meta = self.new_meta(bucket, file_id, name, self.headers.get("Content-Type"))
            meta.update(contentLength=length, contentSha1=sha1)
            write_json(store.folder(bucket, "files", file_id + ".json"), meta)
        except BaseException:
            if os.path.exists(data):
                os.remove(data)
            raise
        self.send_json(file_json(meta))

    def upload_part(self, file_id):
        _, folder, _ = self.server.store.unfinished(file_id)
        self.require(self.server.token("part", file_id), "writeFiles")
        number = self.headers.get("X-Bz-Part-Number") or ""
        if not number.isdigit() or not 1 <= int(number) <= 10000:
            raise bad_request("X-Bz-Part-Number must be 1..10000, got %r" % number)
        if self.content_length() > MAX_PART_SIZE:
            raise bad_request("part larger than %d bytes" % MAX_PART_SIZE)
        tmp = os.path.join(folder, "%s.%s.tmp" % (number, uuid.uuid4().hex))
        try:
            length, sha1 = self.body_to_file(tmp)
            sha1 = self.check_sha1(sha1, allow_unverified=False)
            part = {"fileId": file_id, "partNumber": int(number), "contentLength": length,
                    "contentSha1": sha1, "uploadTimestamp": now_ms()}
            with self.server.store.lock:
                os.replace(tmp, os.path.join(folder, "%d.bin" % int(number)))
                write_json(os.path.join(folder, "%d.json" % int(number)), part)
        finally:
            if os.path.exists(tmp):
                os.remove(tmp)
        self.send_json(part)

    def check_sha1(self, actual, allow_unverified=True):
        """Checks X-Bz-Content-Sha1 against the bytes received; returns the sum to store."""
        sent = (self.headers.get("X-Bz-Content-Sha1") or "").lower()
        if sent == "do_not_verify" and allow_unverified:
            return actual
        if not re.match(r"^[0-9a-f]{40}$", sent):
            raise bad_request("X-Bz-Content-Sha1 must be 40 hex digits, got %r" % sent)
        if sent != actual:
            raise bad_request("Sha1 did not match data received")
        return actual

    def new_meta(self, bucket, file_id, name, content_type):
        if not content_type:
            raise bad_request("Content-Type is required")
        if content_type == "b2/x-auto":
            content_type = mimetypes.guess_type(name)[0] or "application/octet-stream"
        info = {k[len("X-Bz-Info-"):]: unquote_plus(v) for k, v in self.headers.items() if k.lower().startswith("x-bz-info-")}
        return {"accountId": self.server.store.account_id, "bucketId": bucket["bucketId"], "fileId": file_id,
                "fileName": name, "contentType": content_type, "fileInfo": info,
                "uploadTimestamp": now_ms(), "uploadNs": time.time_ns()}

    def download_by_name(self):
        store, url = self.server.store, urlsplit(self.path)
        token = self.headers.get("Authorization") or (parse_qs(url.query).get("Authorization") or [None])[0]
        if token != self.server.token("account"):
            raise B2Error(401, "bad_auth_token", "Invalid authorization token")
        if "readFiles" not in self.server.options.capabilities:
            raise B2Error(401, "unauthorized", "not entitled: key lacks capability readFiles")
        bucket_name, _, raw_name = url.path[len("/file/"):].partition("/")
        buckets = [b for b in store.buckets() if b["bucketName"] == bucket_name]
        name = unquote_plus(raw_name)
        found = [v for v in store.latest(buckets[0]) if v["fileName"] == name] if buckets else []
        if not found:
            raise B2Error(404, "not_found", "File with such name does not exist: %s/%s" % (bucket_name, name))
        meta, size = found[0], found[0]["contentLength"]
        start, end, status = 0, size - 1, 200
        match = re.match(r"^bytes=(\d*)-(\d*)$", (self.headers.get("Range") or "").strip())
        if match and (match.group(1) or match.group(2)):
            if match.group(1):
                start = int(match.group(1))
                end = min(int(match.group(2)), size - 1) if match.group(2) else size - 1
            else:
                start = max(size - int(match.group(2)), 0)
            if start > end or start >= size:
                raise B2Error(416, "range_not_satisfiable", "bytes %d-%d of %d" % (start, end, size))
            status = 206
        data = open(store.folder(store.bucket_by_id(meta["bucketId"]), "files", meta["fileId"] + ".bin"), "rb")
        self.send_response(status)
        self.send_header("Content-Type", meta["contentType"])
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.send_header("X-Bz-File-Id", meta["fileId"])
        self.send_header("X-Bz-File-Name", quote(meta["fileName"]))
        self.send_header("X-Bz-Content-Sha1", meta["contentSha1"])
        self.send_header("X-Bz-Upload-Timestamp", str(meta["uploadTimestamp"]))
        for key, value in meta["fileInfo"].items():
            self.send_header("X-Bz-Info-" + key, quote(value))
        self.end_headers()
        with data as f:
            f.seek(start)
            remaining = end - start + 1
            while remaining > 0:
                chunk = f.read(min(CHUNK, remaining))
                if not chunk:
                    break
                self.wfile.write(chunk)
                remaining -= len(chunk)


# ---- JSON calls: (handler, store) -> reply ---------------------------------------------------
def list_buckets(h, store):
    body = h.json_body()
    if body.get("accountId") != store.account_id:
        raise B2Error(401, "unauthorized", "accountId does not match the key")
    return {"buckets": [store.bucket_json(b) for b in store.buckets()]}


def update_bucket(h, store):
    body = h.json_body()
    if body.get("accountId") != store.account_id:
        raise B2Error(401, "unauthorized", "accountId does not match the key")
    with store.lock:
        bucket = store.bucket_by_id(body.get("bucketId"))
        if body.get("bucketType") is not None:
            if body["bucketType"] not in ("allPrivate", "allPublic"):
                raise bad_request("Invalid bucketType: %r" % body["bucketType"])
            bucket["bucketType"] = body["bucketType"]
        if body.get("bucketInfo") is not None:
            bucket["bucketInfo"] = body["bucketInfo"]
        if body.get("lifecycleRules") is not None:
            rules, prefixes = body["lifecycleRules"], set()
            for rule in rules:
                prefix = rule.get("fileNamePrefix") if isinstance(rule, dict) else None
                if not isinstance(prefix, str) or prefix in prefixes:
                    raise bad_request("each lifecycle rule needs a distinct fileNamePrefix string")
                prefixes.add(prefix)
                for key in ("daysFromHidingToDeleting", "daysFromUploadingToHiding"):
                    days = rule.get(key)
                    if days is not None and (type(days) is not int or days < 1):
                        raise bad_request("%s must be a positive integer or null" % key)
            bucket["lifecycleRules"] = [{"fileNamePrefix": r["fileNamePrefix"],
                                         "daysFromHidingToDeleting": r.get("daysFromHidingToDeleting"),
                                         "daysFromUploadingToHiding": r.get("daysFromUploadingToHiding")} for r in rules]
        bucket["revision"] += 1
        write_json(store.folder(bucket, "bucket.json"), bucket)
    return store.bucket_json(bucket)


def get_upload_url(h, store):
    bucket = store.bucket_by_id(h.json_body().get("bucketId"))
    return {"bucketId": bucket["bucketId"], "authorizationToken": h.server.token("upload", bucket["bucketId"]),
            "uploadUrl": "%s/b2api/v1/b2_upload_file/%s" % (h.server.base_url, bucket["bucketId"])}


def start_large_file(h, store):
    body = h.json_body()
    bucket = store.bucket_by_id(body.get("bucketId"))
    name = check_file_name(body.get("fileName"))
    file_id = "4_z%s_f%s" % (bucket["bucketId"], uuid.uuid4().hex)
    meta = h.new_meta(bucket, file_id, name, body.get("contentType"))
    meta["fileInfo"] = body.get("fileInfo") or {}
    os.makedirs(store.folder(bucket, "large", file_id))
    write_json(store.folder(bucket, "large", file_id, "meta.json"), meta)
    return {k: meta[k] for k in ("accountId", "bucketId", "contentType", "fileId", "fileInfo", "fileName", "uploadTimestamp")}


def get_upload_part_url(h, store):
    file_id = h.json_body().get("fileId")
    store.unfinished(file_id)
    return {"fileId": file_id, "authorizationToken": h.server.token("part", file_id),
            "uploadUrl": "%s/b2api/v1/b2_upload_part/%s" % (h.server.base_url, file_id)}


def parts_of(folder):
    return sorted((read_json(os.path.join(folder, n)) for n in os.listdir(folder) if re.match(r"^\d+\.json$", n)),
                  key=lambda p: p["partNumber"])


def finish_large_file(h, store):
    body = h.json_body()
    sha1s = body.get("partSha1Array")
    with store.lock:
        bucket, folder, meta = store.unfinished(body.get("fileId"))
        parts = parts_of(folder)
        if not isinstance(sha1s, list) or [p["partNumber"] for p in parts] != list(range(1, len(sha1s) + 1)):
            raise bad_request("partSha1Array must list parts 1..N, one for each part uploaded (uploaded: %s)"
                              % [p["partNumber"] for p in parts])
        if len(parts) < 2:
            raise bad_request("large files must have at least 2 parts")
        for part, sha1 in zip(parts, sha1s):
            if str(sha1).lower() != part["contentSha1"]:
                raise bad_request("Sha1 mismatch for part %d" % part["partNumber"])
            if part is not parts[-1] and part["contentLength"] < h.server.options.min_part_size:
                raise bad_request("Part number %d is smaller than the minimum part size" % part["partNumber"])
        data = store.folder(bucket, "files", meta["fileId"] + ".bin")
        with open(data, "wb") as out:
            for part in parts:
                with open(os.path.join(folder, "%d.bin" % part["partNumber"]), "rb") as f:
                    shutil.copyfileobj(f, out, CHUNK)
        meta.update(contentLength=os.path.getsize(data), contentSha1="none", uploadNs=time.time_ns())
        write_json(store.folder(bucket, "files", meta["fileId"] + ".json"), meta)
        shutil.rmtree(folder)
    return file_json(meta)


def cancel_large_file(h, store):
    with store.lock:
        _, folder, meta = store.unfinished(h.json_body().get("fileId"))
        shutil.rmtree(folder)
    return {k: meta[k] for k in ("accountId", "bucketId", "fileId", "fileName")}


def list_unfinished_large_files(h, store):
    body = h.json_body()
    bucket = store.bucket_by_id(body.get("bucketId"))
    count = body.get("maxFileCount") or 100
    if type(count) is not int or not 1 <= count <= 100:
        raise bad_request("maxFileCount must be 1..100")
    root = store.folder(bucket, "large")
    files = sorted((read_json(os.path.join(root, n, "meta.json")) for n in os.listdir(root)
                    if os.path.exists(os.path.join(root, n, "meta.json"))), key=lambda m: (m["uploadNs"], m["fileId"]))
    keys = ("accountId", "bucketId", "contentType", "fileId", "fileInfo", "fileName", "uploadTimestamp")
    return {"files": [{k: m[k] for k in keys} for m in files[:count]],
            "nextFileId": files[count]["fileId"] if len(files) > count else None}


def list_parts(h, store):
    body = h.json_body()
    _, folder, _ = store.unfinished(body.get("fileId"))
    start, count = body.get("startPartNumber") or 1, body.get("maxPartCount") or 100
    if type(start) is not int or start < 1 or type(count) is not int or not 1 <= count <= 1000:
        raise bad_request("startPartNumber must be >= 1 and maxPartCount 1..1000")
    parts = [p for p in parts_of(folder) if p["partNumber"] >= start]
    return {"parts": parts[:count], "nextPartNumber": parts[count]["partNumber"] if len(parts) > count else None}


def list_file_names(h, store):
    body = h.json_body()
    bucket = store.bucket_by_id(body.get("bucketId"))
    count = body.get("maxFileCount") or 100
    if type(count) is not int or not 1 <= count <= 10000:
        raise bad_request("maxFileCount must be 1..10000")
    start, prefix = body.get("startFileName") or "", body.get("prefix") or ""
    files = [v for v in store.latest(bucket)
             if v["fileName"].startswith(prefix) and v["fileName"].encode("utf-8") >= start.encode("utf-8")]
    return {"files": [file_json(v, listing=True) for v in files[:count]],
            "nextFileName": files[count]["fileName"] if len(files) > count else None}


def delete_file_version(h, store):
    body = h.json_body()
    file_id, name = body.get("fileId"), body.get("fileName")
    with store.lock:
        bucket = store.bucket_of_file(file_id)
        path = store.folder(bucket, "files", file_id + ".json")
        large = store.folder(bucket, "large", file_id)
        if os.path.exists(path):
            if read_json(path)["fileName"] != name:
                raise bad_request("fileName does not match fileId")
            os.remove(path)
            os.remove(store.folder(bucket, "files", file_id + ".bin"))
        elif os.path.exists(os.path.join(large, "meta.json")) and read_json(os.path.join(large, "meta.json"))["fileName"] == name:
            shutil.rmtree(large)
        else:
            raise bad_request("File not present: %s %s" % (name, file_id))
    return {"fileId": file_id, "fileName": name}


JSON_CALLS = {"b2_list_buckets": list_buckets, "b2_update_bucket": update_bucket, "b2_get_upload_url": get_upload_url,
              "b2_start_large_file": start_large_file, "b2_get_upload_part_url": get_upload_part_url,
              "b2_finish_large_file": finish_large_file, "b2_cancel_large_file": cancel_large_file,
              "b2_list_unfinished_large_files": list_unfinished_large_files, "b2_list_parts": list_parts,
              "b2_list_file_names": list_file_names, "b2_delete_file_version": delete_file_version}
CAPABILITY = {"b2_list_buckets": "listBuckets", "b2_update_bucket": "writeBuckets", "b2_get_upload_url": "writeFiles",
              "b2_start_large_file": "writeFiles", "b2_get_upload_part_url": "writeFiles",
              "b2_finish_large_file": "writeFiles", "b2_cancel_large_file": "writeFiles",
              "b2_list_unfinished_large_files": "listFiles", "b2_list_parts": "writeFiles",
              "b2_list_file_names": "listFiles", "b2_delete_file_version": "deleteFiles"}


class B2Server(ThreadingHTTPServer):
    daemon_threads = True

    def token(self, kind, subject=""):
        """Tokens derive from the key, so they stay valid across restarts with the same key."""
        secret = "%s:%s" % (self.options.key_id, self.options.application_key)
        return "4_" + hashlib.sha1(("%s:%s:%s" % (secret, kind, subject)).encode("utf-8")).hexdigest()


def main(argv=None):
    p = argparse.ArgumentParser(description="Stand-in of the BackBlaze B2 native API (v1) for tests and runs.")
    p.add_argument("--data", required=True, help="folder that keeps buckets and files")
    p.add_argument("--port", type=int, default=int(os.environ.get("B2_PORT", "0")), help="0 picks a free port")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--key-id", default=os.environ.get("B2_KEY_ID"), help="or env B2_KEY_ID")
    p.add_argument("--application-key", default=os.environ.get("B2_APPLICATION_KEY"), help="or env B2_APPLICATION_KEY")
    p.add_argument("--bucket", action="append", default=[], help="bucket to create if missing (repeatable)")
    p.add_argument("--capabilities", default=os.environ.get("B2_CAPABILITIES", ",".join(ALL_CAPABILITIES)),
                   help="comma-separated capabilities of the key (default: all)")
    p.add_argument("--min-part-size", type=int, default=5000000, help="absoluteMinimumPartSize, bytes")
    p.add_argument("--recommended-part-size", type=int, default=100000000, help="recommendedPartSize, bytes")
    p.add_argument("--verbose", action="store_true", help="log requests to stderr")
    options = p.parse_args(argv)
    if not options.key_id or not options.application_key:
        p.error("--key-id and --application-key (or B2_KEY_ID and B2_APPLICATION_KEY) are required")
    options.capabilities = [c for c in options.capabilities.split(",") if c.strip()]
    server = B2Server((options.host, options.port), Handler)
    server.options = options
    server.base_url = "http://%s:%d" % (options.host, server.server_address[1])
    server.store = Store(os.path.abspath(options.data), options.key_id, options.bucket)
    print("b2server listening on %s" % server.base_url, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
