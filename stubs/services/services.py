#!/usr/bin/env python3
"""Stand-in for the add-in's web services, on 127.0.0.1 (port from argv[1], default 8765).

- /license  stands in for the licence server: it always refuses (the add-in only acts on "OK|...").
- /v1beta/models/{model}:generateContent?key=...  stands in for Google's Gemini API. Keys listed in keys.txt
  (beside this file) are accepted, others get Gemini's API_KEY_INVALID error. Images and PDFs sent as inline_data
  are read with tesseract (PDF pages rendered by pdftoppm first) and the text is answered in the JSON shape the
  caller's prompt asks for; a drawing (ink away from the words) on a PNG or PDF page is the figure of the question it
  stands in, its box on Gemini's 0-1000 scale [ymin, xmin, ymax, xmax]. A text-only request gets its own text back.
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
SOLUTION = re.compile(r"^Lời giải\s*:?\s*", re.I)
FIGURE = re.compile(r"^\[figure (\d+) (\d+) (\d+) (\d+)\]$")   # a drawing's place among a page's lines
DARK = bytes(1 if v < 128 else 0 for v in range(256))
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
            subprocess.run(["pdftoppm", "-r", "200", "-gray", src, os.path.join(d, "p")], check=True, capture_output=True)
            images = sorted(os.path.join(d, n) for n in os.listdir(d) if n.startswith("p-"))
        return [page_text(img) for img in images]


def page_text(img):
    """The page's lines as tesseract reads them, with a line "[figure ymin xmin ymax xmax]" where a drawing starts
    (words inside a drawing are its labels, not text)."""
    tsv = subprocess.run(["tesseract", img, "stdout", "-l", "vie", "tsv"], check=True, capture_output=True).stdout
    words = [c for c in (r.split("\t") for r in tsv.decode("utf-8", "replace").splitlines()[1:])
             if len(c) == 12 and c[0] == "5" and c[11].strip()]
    words = [(int(c[7]), int(c[6]), int(c[7]) + int(c[9]), int(c[6]) + int(c[8]), tuple(c[2:5]), c[11]) for c in words]
    with open(img, "rb") as f:
        data = f.read()
    try:
        if not data.startswith(b"P5"):   # a PNG, made 8-bit gray by netpbm
            pnm = subprocess.run(["pngtopnm", img], check=True, capture_output=True).stdout
            data = subprocess.run(["ppmtopgm"], input=pnm, check=True, capture_output=True).stdout
        w, h, rows = pgm_rows(data)
        figures = drawings(w, h, rows, words)
    except (ValueError, subprocess.CalledProcessError):
        w, h, figures = 1, 1, []
    lines, marks = {}, []
    for top, left, bottom, right, line, text in words:
        inside = [f for f in figures if f[0] <= (top + bottom) // 2 <= f[2] and f[1] <= (left + right) // 2 <= f[3]]
        for f in inside:
            f[:] = [min(f[0], top), min(f[1], left), max(f[2], bottom), max(f[3], right)]
        if not inside:
            lines.setdefault(line, [top, []])[1].append(text)
    for f in sorted(figures):
        at = next((i for i, (top, _) in enumerate(lines.values()) if top >= f[0]), len(lines))
        marks.append((at, "[figure %d %d %d %d]" % (f[0] * 1000 // h, f[1] * 1000 // w, -(-f[2] * 1000 // h), -(-f[3] * 1000 // w))))
    out = [" ".join(t) for _, t in lines.values()]
    for at, mark in reversed(marks):
        out.insert(at, mark)
    return "\n".join(out)


def drawings(w, h, rows, words):
    """Boxes [top, left, bottom, right] (pixels) of the dark ink away from the words, in groups close together, of a
    drawing's size (a rule or a speck is none)."""
    cell, masks, ink, boxes = max(4, w // 150), {}, set(), []
    for top, left, bottom, right, _, _ in words:
        for y in range(max(0, top - 3), min(h, bottom + 3)):
            masks.setdefault(y, []).append((max(0, left - 3), right + 3))
    for y, row in enumerate(rows):
        dark = bytearray(row.translate(DARK))
        for a, b in masks.get(y, ()):
            dark[a:b] = bytes(len(dark[a:b]))
        i = dark.find(1)
        while i >= 0:
            ink.add((y // cell, i // cell))
            i = dark.find(1, (i // cell + 1) * cell)
    while ink:
        todo, cells = [ink.pop()], []
        while todo:
            cy, cx = todo.pop()
            cells.append((cy, cx))
            for near in [(cy + dy, cx + dx) for dy in range(-2, 3) for dx in range(-2, 3)]:
                if near in ink:
                    ink.remove(near)
                    todo.append(near)
        ys, xs = [c[0] for c in cells], [c[1] for c in cells]
        box = [min(ys) * cell, min(xs) * cell, min(h, (max(ys) + 1) * cell), min(w, (max(xs) + 1) * cell)]
        if box[2] - box[0] >= h * 0.04 and box[3] - box[1] >= w * 0.06:
            boxes.append(box)
    return boxes


def pgm_rows(data):
    """Width, height and pixel rows of a binary 8-bit PGM (pdftoppm -gray, or ppmtopgm)."""
    m = re.match(rb"P5\s+(\d+)\s+(\d+)\s+255\s", data)
    if not m:
        raise ValueError("not a PGM read here")
    w, h = int(m.group(1)), int(m.group(2))
    return w, h, [data[m.end() + y * w:m.end() + (y + 1) * w] for y in range(h)]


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
            elif FIGURE.match(line):   # a drawing before any question belongs to none
                continue
            elif parts[-1][0] is not None:
                parts[-1][0] += "\n" + line
            else:
                header.append(line)
    if not any(qs for _, qs in parts) and header:  # no numbered question: the whole text is one
        parts, header = [[None, [(0, header)]]], []
    return header, [p for p in parts if p[0] is not None or p[1]]


def figure_of(lines):
    """A question's lines without its drawings' marks, and the first drawing's box (None without one)."""
    boxes = [[int(v) for v in m.groups()] for m in map(FIGURE.match, lines) if m]
    return [l for l in lines if not FIGURE.match(l)], boxes[0] if boxes else None


def solution_of(lines):
    """A question's lines before the worked solution printed under it ("Lời giải: ..."), and that solution."""
    at = next((i for i, l in enumerate(lines) if SOLUTION.match(l)), len(lines))
    return lines[:at], " ".join([SOLUTION.sub("", l) for l in lines[at:at + 1]] + lines[at + 1:])


def answer_json(prompt, pages):
    """The reply text in the shape the prompt asks for: GenExam header/parts, Chuyển dạng (the types and counts asked)
    or OCR/solve questions; where the prompt asks for an explanation, it is the solution printed under the question."""
    header, parts = segment(pages)
    if '"partTitle"' in prompt:
        head = {}
        for line in header:
            name = next((n for n, rx in HEADER_FIELDS if n not in head and re.search(rx, line, re.I)), None)
            if name:
                head[name] = line
        return {"header": {n: head.get(n, "") for n, _ in HEADER_FIELDS}, "parts": [
            {"partTitle": title or "", "questions": [
                {"content": stem, "options": opts, "hasImage": box is not None, "imageBox": box or [0, 0, 0, 0],
                 "pageIndex": page}
                for page, lines in qs for lines, box in [figure_of(lines)] for stem, opts in [split_options(lines)]]}
            for title, qs in parts]}
    questions = []
    for title, qs in parts:
        for i, (page, lines) in enumerate(qs or [(0, [])]):
            lines, box = figure_of(lines)
            lines, solution = solution_of(lines) if '"explanation"' in prompt else (lines, "")
            stem, opts = split_options(lines)
            if i == 0 and title:
                stem = (title + "\n" + stem).strip()
            if '"content"' in prompt:   # a new question, without the number of the one it comes from
                questions.append({"content": re.sub(r"^(Câu|Bài)\s*\d+\s*[.:]?\s*", "", stem), "options": opts, "answer": "",
                                  "explanation": solution})
            else:
                questions.append({"text": "\n".join([stem] + opts), "hasImage": box is not None,
                                  "imageBox": box or [0, 0, 0, 0], "explanation": solution})
    if '"content"' in prompt and questions:   # Chuyển dạng: each type asked, as many as asked, from the questions in turn
        asked = [t for n, t in re.findall(r"Sinh đúng (\d+) câu.*?type: '(\w+)'", prompt) for _ in range(int(n))]
        questions = [dict(questions[k % len(questions)], type=t, **({} if t == "trac_nghiem" else {"options": []}))
                     for k, t in enumerate(asked)]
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
