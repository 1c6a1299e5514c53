#!/usr/bin/env python3
"""Stand-in for the remote AI service that Claude Code and OpenCode call; it is not the real one.

Listens on 127.0.0.1 only, on the port given on the command line. It speaks what the two tools
send: Anthropic's streaming messages (/v1/messages, with the Read and WebFetch tool turns) and
streaming chat completions (/v1/chat/completions, with image parts). Every answer is computed
from the request, in the one-line format the program's rules ask for: the <<<OK>>> check
answered as asked, arithmetic computed, a picture answered with its size, a fetched page from
its text, and other text from the text itself.
"""
import ast
import base64
import json
import operator
import re
import struct
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OPERATORS = {ast.Add: operator.add, ast.Sub: operator.sub, ast.Mult: operator.mul,
             ast.Div: operator.truediv, ast.Pow: operator.pow, ast.USub: operator.neg,
             ast.UAdd: operator.pos}


def evaluate(node):
    if isinstance(node, ast.Expression):
        return evaluate(node.body)
    if isinstance(node, ast.Constant) and isinstance(node.value, (int, float)):
        return node.value
    if isinstance(node, ast.BinOp) and type(node.op) in OPERATORS:
        return OPERATORS[type(node.op)](evaluate(node.left), evaluate(node.right))
    if isinstance(node, ast.UnaryOp) and type(node.op) in OPERATORS:
        return OPERATORS[type(node.op)](evaluate(node.operand))
    raise ValueError("no arithmetic")


def arithmetic(question):
    """The first run of digits and operators that holds an operator, computed; else None."""
    for match in re.finditer(r"[\d(][\d\s+\-*/().,×÷:^]*[\d)]", question):
        expression = match.group(0).strip()
        if not re.search(r"\d\s*[+\-*/×÷:^]\s*[\d(]", expression):
            continue
        source = (expression.replace("×", "*").replace("÷", "/").replace(":", "/")
                  .replace("^", "**").replace(",", "."))
        try:
            value = evaluate(ast.parse(source, mode="eval"))
        except (SyntaxError, ValueError, ZeroDivisionError, OverflowError):
            continue
        if isinstance(value, float) and value.is_integer():
            value = int(value)
        if isinstance(value, float):
            value = round(value, 6)
        return expression, str(value).replace(".", ",")
    return None


def picture_size(data):
    """Width and height of a PNG or JPEG picture, read from its header."""
    if data[:8] == b"\x89PNG\r\n\x1a\n":
        return struct.unpack(">II", data[16:24])
    if data[:2] == b"\xff\xd8":
        i = 2
        while i + 9 < len(data):
            marker, length = data[i + 1], struct.unpack(">H", data[i + 2:i + 4])[0]
            if marker in (0xC0, 0xC1, 0xC2):
                height, width = struct.unpack(">HH", data[i + 5:i + 9])
                return width, height
            i += 2 + length
    return None


def reply(system, texts, images, tool_results):
    """Returns ("text", answer) or ("tool", name, input)."""
    whole = system + "\n" + "\n".join(texts)
    if "title generator" in system:
        return ("text", "Frage")
    for text in texts:
        if text.lstrip().startswith("Web page content:"):
            page = text.split("Web page content:", 1)[1]
            lines = [line.strip(" -#\t") for line in page.splitlines() if line.strip(" -#\t")]
            return ("text", lines[0] if lines else "leere Seite")
    ping = re.search(r"Antworte nur mit genau diesem Text: (<<<[^<>]+>>>)", whole)
    if ping:
        return ("text", ping.group(1))
    detailed = "ERGEBNIS ||| ERKLÄRUNG" in whole
    if images:
        size = picture_size(images[-1])
        if size is None:
            return ("text", "<<<Dieses Modell kann keine Bilder lesen>>>")
        result = "Bild mit %d×%d Pixeln" % size
        explain = "Der Screenshot ist %d Pixel breit und %d Pixel hoch." % size
    else:
        read = re.search(r"Lies zuerst mit dem Werkzeug Read diese Bilddatei: (\S+)", whole)
        if read and not tool_results:
            return ("tool", "Read", {"file_path": read.group(1)})
        question = re.search(r"-----\n(.*?)\n[^\n]*-----", whole, re.S)
        question = re.sub(r"^\s*\d+[|:]\s?", "", question.group(1), flags=re.M).strip() if question else ""
        url = re.search(r"(https?://|www\.)\S+", question)
        if url and "mit dem Werkzeug WebFetch" in whole:
            if not tool_results:
                target = url.group(0) if url.group(0).startswith("http") else "https://" + url.group(0)
                return ("tool", "WebFetch", {"url": target, "prompt": "Gib den Hauptinhalt der Seite wieder."})
            result = " ".join(tool_results[-1].split())[:200]
            explain = "Das steht auf der Seite " + url.group(0) + "."
        else:
            computed = arithmetic(question)
            if computed:
                result = computed[1]
                explain = "%s = %s" % computed
            else:
                words = question.split()
                result = "Eingabe mit %d Wörtern: %s" % (len(words), " ".join(words[:6]))
                explain = "Das erste Wort ist „%s“." % (words[0] if words else "")
    return ("text", "<<<%s ||| %s>>>" % (result, explain) if detailed else "<<<%s>>>" % result)


def block_texts(content, texts, images, tool_results):
    """Collects text, pictures and tool results from a message's content."""
    if isinstance(content, str):
        texts.append(content)
        return
    for part in content or []:
        kind = part.get("type")
        if kind == "text":
            texts.append(part.get("text", ""))
        elif kind == "image" and part.get("source", {}).get("type") == "base64":
            images.append(base64.b64decode(part["source"]["data"]))
        elif kind == "image_url":
            url = part.get("image_url", {}).get("url", "")
            if url.startswith("data:"):
                images.append(base64.b64decode(url.split(",", 1)[1]))
        elif kind == "tool_result":
            inner = []
            block_texts(part.get("content"), inner, images, [])
            tool_results.append("\n".join(inner))


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("ai_service: " + (fmt % args) + "\n")

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        path = self.path.split("?")[0]
        if path.endswith("/v1/messages"):
            self.anthropic(body)
        elif path.endswith("/chat/completions"):
            self.chat(body)
        else:
            self.send_json(404, {"error": {"type": "not_found", "message": path}})

    def send_json(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def start_events(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.end_headers()

    def anthropic(self, body):
        system = body.get("system", "")
        if isinstance(system, list):
            system = "\n".join(part.get("text", "") for part in system)
        texts, images, tool_results = [], [], []
        for message in body.get("messages", []):
            if message.get("role") == "user":
                block_texts(message.get("content"), texts, images, tool_results)
        answer = reply(system, texts, images, tool_results)
        if answer[0] == "tool":
            block = {"type": "tool_use", "id": "toolu_%d" % int(time.time() * 1000), "name": answer[1], "input": {}}
            delta = {"type": "input_json_delta", "partial_json": json.dumps(answer[2])}
            stop = "tool_use"
        else:
            block = {"type": "text", "text": ""}
            delta = {"type": "text_delta", "text": answer[1]}
            stop = "end_turn"
        usage = {"input_tokens": 10, "output_tokens": 10}
        message = {"id": "msg_%d" % int(time.time() * 1000), "type": "message", "role": "assistant",
                   "model": body.get("model", ""), "content": [], "stop_reason": None,
                   "stop_sequence": None, "usage": usage}
        if not body.get("stream"):
            block = dict(block, **({"input": answer[2]} if answer[0] == "tool" else {"text": answer[1]}))
            self.send_json(200, dict(message, content=[block], stop_reason=stop))
            return
        self.start_events()
        for name, data in (("message_start", {"message": message}),
                           ("content_block_start", {"index": 0, "content_block": block}),
                           ("content_block_delta", {"index": 0, "delta": delta}),
                           ("content_block_stop", {"index": 0}),
                           ("message_delta", {"delta": {"stop_reason": stop, "stop_sequence": None}, "usage": usage}),
                           ("message_stop", {})):
            data = dict(data, type=name)
            self.wfile.write(("event: %s\ndata: %s\n\n" % (name, json.dumps(data))).encode())
        self.wfile.flush()

    def chat(self, body):
        system, texts, images = "", [], []
        for message in body.get("messages", []):
            if message.get("role") == "system":
                system += message.get("content") if isinstance(message.get("content"), str) else ""
            elif message.get("role") == "user":
                block_texts(message.get("content"), texts, images, [])
        answer = reply(system, texts, images, [])
        # Tool calls are not spoken here: a page to fetch gets the rules' answer for that case.
        text = answer[1] if answer[0] == "text" else "<<<Seite nicht erreichbar>>>"
        self.start_events()
        chunk = {"id": "chatcmpl-1", "object": "chat.completion.chunk", "created": int(time.time()),
                 "model": body.get("model", "")}
        for choice in ({"index": 0, "delta": {"role": "assistant", "content": text}, "finish_reason": None},
                       {"index": 0, "delta": {}, "finish_reason": "stop"}):
            data = dict(chunk, choices=[choice])
            if choice["finish_reason"]:
                data["usage"] = {"prompt_tokens": 10, "completion_tokens": 10, "total_tokens": 20}
            self.wfile.write(("data: %s\n\n" % json.dumps(data)).encode())
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("ai_service listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
