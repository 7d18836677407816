#!/usr/bin/env python3
"""Stand-in for the add-in's web services, on 127.0.0.1 (port from argv[1], default 8765).

- /license  stands in for the licence server: it always refuses (the add-in only acts on "OK|...").
- /v1beta/models/{model}:generateContent?key=...  stands in for Google's Gemini API. Keys listed in keys.txt
  (beside this file) are accepted, others get Gemini's API_KEY_INVALID error. Images and PDFs sent as inline_data
  are read with tesseract (PDF pages rendered by pdftoppm first) and the text is answered in the JSON shape the
  caller's prompt asks for; a text-only request gets its own text back.
- /keypool  stands in for the shared-key pool (actions get_working_keys, get_working_key, report_cooldown,
  report_exhausted), handing out the keys of keys.txt.
- /update  stands in for the update server: the latest version and where to get it, read from latest-version.txt.
"""
import base64, datetime, json, os, re, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
GEMINI_PATH = re.compile(r"^/v1beta/models/([^/:]+):generateContent$")
QUESTION = re.compile(r"^(Câu|Bài|Question)\s*\d+", re.I)
PART = re.compile(r"^(PHẦN\s+[IVX\d]+\b|[IVX]+\.\s)", re.I)
OPTION = re.compile(r"(?:^|(?<=\s))([A-D])\.", re.M)
HEADER_FIELDS = [("department", r"^(SỞ|PHÒNG|BỘ)\b"), ("school", r"^TRƯỜNG\b"), ("time", r"THỜI GIAN"),
                 ("title", r"^(ĐỀ|KIỂM TRA|KỲ THI|KÌ THI|KHẢO SÁT)\b"), ("subject", r"^MÔN\b")]

pool_lock = threading.Lock()
blocked_until = {}  # pool key id -> time (epoch seconds) before which it is not handed out


def load_keys():
    with open(os.path.join(HERE, "keys.txt"), encoding="utf-8") as f:
        return [l.strip() for l in f if l.strip() and not l.startswith("#")]


def gemini_error(code, message, status, reason=None):
    err = {"code": code, "message": message, "status": status}
    if reason:
        err["details"] = [{"@type": "type.googleapis.com/google.rpc.ErrorInfo", "reason": reason,
                           "domain": "googleapis.com", "metadata": {"service": "generativelanguage.googleapis.com"}}]
    return code, {"error": err}


def ocr_pages(data, mime):
    """Text of each page of an image or PDF, read with tesseract (Vietnamese)."""
    with tempfile.TemporaryDirectory() as d:
        src = os.path.join(d, "in.pdf" if mime == "application/pdf" else "in.img")
        with open(src, "wb") as f:
            f.write(data)
        images = [src]
        if mime == "application/pdf":
            subprocess.run(["pdftoppm", "-r", "200", "-png", src, os.path.join(d, "p")], check=True, capture_output=True)
            images = sorted(os.path.join(d, n) for n in os.listdir(d) if n.startswith("p-"))
        return [subprocess.run(["tesseract", img, "stdout", "-l", "vie"], check=True, capture_output=True)
                .stdout.decode("utf-8", "replace") for img in images]


def split_options(lines):
    """The question's stem and its options "A." to "D." (starting at "A.", letters rising, at least two)."""
    body = "\n".join(lines)
    marks, last = [], ""
    for m in OPTION.finditer(body):
        if m.group(1) > last and (marks or m.group(1) == "A"):
            marks.append(m.start(1))
            last = m.group(1)
    if len(marks) < 2:
        return body, []
    ends = marks[1:] + [len(body)]
    return body[:marks[0]].strip(), [" ".join(body[a:b].split()) for a, b in zip(marks, ends)]


def segment(pages):
    """Header lines and parts [title, [(page, lines)]] of the recognised pages."""
    header, parts = [], [[None, []]]
    for page, text in enumerate(pages):
        for line in (l.strip() for l in text.splitlines()):
            if not line:
                continue
            if PART.match(line):
                parts.append([line, []])
            elif QUESTION.match(line):
                parts[-1][1].append((page, [line]))
            elif parts[-1][1]:
                parts[-1][1][-1][1].append(line)
            elif parts[-1][0] is not None:
                parts[-1][0] += "\n" + line
            else:
                header.append(line)
    if not any(qs for _, qs in parts) and header:  # no numbered question: the whole text is one
        parts, header = [[None, [(0, header)]]], []
    return header, [p for p in parts if p[0] is not None or p[1]]


def answer_json(prompt, pages):
    """The reply text in the shape the prompt asks for: GenExam header/parts, Chuyển dạng or OCR/solve questions."""
    header, parts = segment(pages)
    if '"partTitle"' in prompt:
        head = {}
        for line in header:
            name = next((n for n, rx in HEADER_FIELDS if n not in head and re.search(rx, line, re.I)), None)
            if name:
                head[name] = line
        return {"header": {n: head.get(n, "") for n, _ in HEADER_FIELDS}, "parts": [
            {"partTitle": title or "", "questions": [
                {"content": stem, "options": opts, "hasImage": False, "imageBox": [0, 0, 0, 0], "pageIndex": page}
                for page, lines in qs for stem, opts in [split_options(lines)]]} for title, qs in parts]}
    questions = []
    for title, qs in parts:
        for i, (page, lines) in enumerate(qs or [(0, [])]):
            stem, opts = split_options(lines)
            if i == 0 and title:
                stem = (title + "\n" + stem).strip()
            if '"content"' in prompt:
                questions.append({"type": "trac_nghiem" if opts else "tu_luan", "content": stem, "options": opts,
                                  "answer": "", "explanation": ""})
            else:
                questions.append({"text": "\n".join([stem] + opts), "hasImage": False, "imageBox": [0, 0, 0, 0],
                                  "explanation": ""})
    return {"headerText": "\n".join(header), "questions": questions}


def generate(model, key, body):
    if key not in load_keys():
        return gemini_error(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT", "API_KEY_INVALID")
    try:
        req = json.loads(body or b"null")
    except ValueError:
        return gemini_error(400, "Invalid JSON payload received.", "INVALID_ARGUMENT")
    if not isinstance(req, dict) or not req.get("contents"):
        return gemini_error(400, "* GenerateContentRequest.contents: contents is not specified\n", "INVALID_ARGUMENT")
    texts, pages = [], []
    for content in req["contents"]:
        for part in content.get("parts") or []:
            if "text" in part:
                texts.append(part["text"])
            inline = part.get("inline_data") or part.get("inlineData")
            if inline:
                mime = inline.get("mime_type") or inline.get("mimeType") or ""
                try:
                    pages += ocr_pages(base64.b64decode(inline.get("data") or ""), mime)
                except (subprocess.CalledProcessError, ValueError):
                    return gemini_error(400, "Unable to process input image (" + mime + ").", "INVALID_ARGUMENT")
    prompt = "\n".join(texts)
    text = json.dumps(answer_json(prompt, pages), ensure_ascii=False) if pages else prompt
    return 200, {"candidates": [{"content": {"parts": [{"text": text}], "role": "model"}, "finishReason": "STOP",
                                 "index": 0}], "modelVersion": model}


def keypool(body):
    try:
        req = json.loads(body)
        action = req.get("action")
    except (ValueError, AttributeError):
        return 400, {"success": False, "message": "invalid JSON"}
    keys, now = load_keys(), time.time()
    with pool_lock:
        if action in ("get_working_keys", "get_working_key"):
            free = [{"id": str(i + 1), "key": k} for i, k in enumerate(keys) if blocked_until.get(str(i + 1), 0) <= now]
            if not free:
                return 200, {"success": False, "message": "no working key"}
            if action == "get_working_key":
                return 200, {"success": True, "data": free[0]}
            count = req.get("count") if isinstance(req.get("count"), int) and req.get("count") > 0 else 10
            return 200, {"success": True, "data": {"keys": free[:count]}}
        if action == "report_cooldown":
            blocked_until[str(req.get("id"))] = now + int(req.get("seconds") or 60)
            return 200, {"success": True}
        if action == "report_exhausted":  # used up for the day: back at the next local midnight
            tomorrow = datetime.date.today() + datetime.timedelta(days=1)
            blocked_until[str(req.get("id"))] = time.mktime(tomorrow.timetuple())
            return 200, {"success": True}
    return 400, {"success": False, "message": "unknown action"}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="text/plain; charset=utf-8"):
        if not isinstance(body, str):
            body, ctype = json.dumps(body, ensure_ascii=False), "application/json; charset=utf-8"
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/license":
            return self.reply(200, "DENIED")
        if path == "/update":
            with open(os.path.join(HERE, "latest-version.txt"), encoding="utf-8") as f:
                return self.reply(200, "".join(l for l in f if not l.startswith("#")))
        self.reply(404, "not found")

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        m = GEMINI_PATH.match(url.path)
        if m:
            return self.reply(*generate(m.group(1), parse_qs(url.query).get("key", [""])[0], body))
        if url.path == "/keypool":
            return self.reply(*keypool(body))
        self.reply(*gemini_error(404, "Unknown path " + url.path, "NOT_FOUND"))

    def log_message(self, fmt, *args):
        sys.stderr.write("services: " + fmt % args + "\n")


def exit_with_parent(parent):
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    threading.Thread(target=exit_with_parent, args=(os.getppid(),), daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
