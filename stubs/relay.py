#!/usr/bin/env python3
# Stand-in for the remote-workspace server that the device connects to, on 127.0.0.1 and the
# port given, under /remote/. Device calls: api/devices/register, api/agent/poll and
# api/agent/result. Management calls, in place of the web page: admin/pairing (a new one-time
# code), admin/task (queue a task for a device), admin/revoke, and GET admin/state.
import json, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BASE = "/remote/"
lock = threading.Lock()
codes = set()
devices = {}


def register(body, token):
    code = body.get("pairing_code")
    if code not in codes:
        return 403, {"error": "配对码无效或已被使用，请在管理后台生成新的配对码。"}
    # One active device per computer: a second registration waits until the old one is revoked.
    if any(d["machine_id"] == body.get("machine_id") and not d["revoked"] for d in devices.values()):
        return 409, {"error": "这台电脑已绑定设备，请先在管理后台撤销旧设备再重新绑定。"}
    codes.remove(code)
    device_id, secret = secrets.token_hex(16), secrets.token_urlsafe(32)
    devices[device_id] = {"name": body.get("name"), "machine_id": body.get("machine_id"), "version": body.get("version"),
                          "token": secret, "revoked": False, "queue": [], "results": {}}
    return 200, {"device_id": device_id, "token": secret}


def device(body, token):
    found = devices.get(body.get("device_id"))
    return found if found and not found["revoked"] and secrets.compare_digest(found["token"], token) else None


def poll(body, token):
    found = device(body, token)
    if not found:
        return 401, {"error": "设备令牌无效或设备已撤销。"}
    found["version"] = body.get("version")
    return 200, {"task": found["queue"].pop(0) if found["queue"] else None}


def result(body, token):
    found = device(body, token)
    if not found:
        return 401, {"error": "设备令牌无效或设备已撤销。"}
    found["results"][str(body.get("task_id"))] = {"exit_code": body.get("exit_code"), "output": body.get("output")}
    return 200, {}


def pairing(body, token):
    code = "%08d" % secrets.randbelow(10 ** 8)
    codes.add(code)
    return 200, {"code": code}


def task(body, token):
    found = devices.get(body.get("device_id"))
    if not found:
        return 404, {"error": "没有这个设备。"}
    queued = {"id": secrets.token_hex(8), "file": body.get("file"), "arguments": body.get("arguments", "")}
    found["queue"].append(queued)
    return 200, queued


def revoke(body, token):
    found = devices.get(body.get("device_id"))
    if not found:
        return 404, {"error": "没有这个设备。"}
    found["revoked"] = True
    return 200, {}


ROUTES = {"api/devices/register": register, "api/agent/poll": poll, "api/agent/result": result,
          "admin/pairing": pairing, "admin/task": task, "admin/revoke": revoke}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != BASE + "admin/state":
            return self.reply(404, {"error": "没有这个地址。"})
        with lock:
            shown = {k: {f: v for f, v in d.items() if f != "token"} for k, d in devices.items()}
            self.reply(200, {"codes": sorted(codes), "devices": shown})

    def do_POST(self):
        call = ROUTES.get(self.path[len(BASE):] if self.path.startswith(BASE) else None)
        if not call:
            return self.reply(404, {"error": "没有这个地址。"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "请求不是有效的 JSON。"})
        auth = self.headers.get("Authorization", "")
        with lock:
            self.reply(*call(body, auth[7:] if auth.startswith("Bearer ") else ""))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
