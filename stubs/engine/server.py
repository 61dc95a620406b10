# Stand-in for the inference engine (a whole engine is not rebuilt here): answers computed from the request.
"""Speaks the engine's HTTP contract on the standard library only.

    python3 server.py --host 127.0.0.1 --port 8080 --model <weights file> --ctx-size <n>
                      [--embedding-model <weights file>]

Tokens are whitespace-separated words. Loading is simulated for LOAD_SECONDS after start.
Timings are nominal: TOKEN_MS per generated token, PROMPT_MS per prompt token; a stream
sleeps TOKEN_MS between tokens so it arrives piece by piece.
"""
import argparse, base64, hashlib, itertools, json, math, os, re, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOAD_SECONDS = 0.3
TOKEN_MS = 4.0
PROMPT_MS = 0.5
DIM = 2560
ARITHMETIC = re.compile(r"\d+(?:\.\d+)?(?:\s*[-+*/×÷]\s*\d+(?:\.\d+)?)+")
IDS = itertools.count(1)
# The data analyst's system prompt (ChatLoop) asks for its code this way.
ANALYST = "reply with exactly one ```python code block"
# The companion (CopilotService) and the item extractor ask for their lines this way.
JSON_LINES = "one json object per line"
ARGS = None
STARTED = time.monotonic()


def log(line):
    sys.stderr.write(line + "\n")
    sys.stderr.flush()


# ── Answers ──────────────────────────────────────────────────────────────

def text_of(content):
    """The text of a message content: a string, or the text parts of a list."""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return " ".join(p.get("text", "") for p in content if isinstance(p, dict) and p.get("type") == "text")
    return ""


def prompt_tokens(messages):
    return math.ceil(sum(len(text_of(m.get("content"))) for m in messages if isinstance(m, dict)) / 4)


def evaluate(expr):
    """Evaluates numbers joined by + - * / (× ÷), * and / first. None on division by zero."""
    parts = re.findall(r"\d+(?:\.\d+)?|[-+*/×÷]", expr)
    terms = [float(parts[0])]
    for op, num in zip(parts[1::2], parts[2::2]):
        x = float(num)
        if op in "*×":
            terms[-1] *= x
        elif op in "/÷":
            if x == 0:
                return None
            terms[-1] /= x
        else:
            terms.append(x if op == "+" else -x)
    return sum(terms)


def answer_text(text):
    match = ARITHMETIC.search(text)
    if match:
        value = evaluate(match.group(0))
        if value is not None:
            shown = str(int(value)) if value == int(value) and abs(value) < 1e15 else "%.10g" % value
            return "%s = %s." % (match.group(0), shown)
    return "You said: " + " ".join(text.split()[:30])


def fill(schema, root, words, count, cursor):
    """An instance of a JSON schema: every property, strings from the words, numbers = count."""
    if not isinstance(schema, dict):
        return None
    if isinstance(schema.get("$ref"), str) and schema["$ref"].startswith("#/"):
        target = root
        for key in schema["$ref"][2:].split("/"):
            target = target.get(key, {}) if isinstance(target, dict) else {}
        return fill(target, root, words, count, cursor)
    if "const" in schema:
        return schema["const"]
    if schema.get("enum"):
        return schema["enum"][0]
    for key in ("anyOf", "oneOf", "allOf"):
        if schema.get(key):
            return fill(schema[key][0], root, words, count, cursor)
    kind = schema.get("type")
    if isinstance(kind, list):
        kind = next((k for k in kind if k != "null"), "null")
    if kind is None:
        kind = "object" if "properties" in schema else "array" if "items" in schema else "string"
    if kind == "object":
        return {k: fill(v, root, words, count, cursor) for k, v in (schema.get("properties") or {}).items()}
    if kind == "array":
        n = max(1, schema.get("minItems", 0))
        n = min(n, schema.get("maxItems", n))
        return [fill(schema.get("items", {}), root, words, count, cursor) for _ in range(n)]
    if kind in ("integer", "number"):
        value = max(count, schema.get("minimum", count))
        value = min(value, schema.get("maximum", value))
        return int(value) if kind == "integer" else float(value)
    if kind == "boolean":
        return False
    if kind == "null":
        return None
    if not words:
        return "text"
    start, n = cursor[0] % len(words), min(6, len(words))  # each string takes the next words, round the message
    cursor[0] += n
    value = " ".join((words + words)[start:start + n])
    return value[:schema["maxLength"]].strip() if "maxLength" in schema else value


def formatted(text, response_format):
    """The answer under a response_format, or the plain answer."""
    kind = response_format.get("type") if isinstance(response_format, dict) else None
    schema = (response_format.get("json_schema") or {}).get("schema") if kind == "json_schema" else None
    if isinstance(schema, dict):
        value = fill(schema, schema, re.findall(r"\w+", text), len(text.split()), [0])
        return json.dumps(value, ensure_ascii=False)
    if kind in ("json_object", "json_schema") or (isinstance(response_format, dict) and kind is None):
        # A response_format without a type (as a placeholder schema gives) still asks for JSON.
        return json.dumps({"answer": answer_text(text)}, ensure_ascii=False)
    return answer_text(text)


def review(messages):
    """A ReviewVerdict for the answer under review (the turn before the last): the arithmetic of the
    request before it is worked out again, and an answer that does not give its result is sent back."""
    request, draft = text_of(messages[-3].get("content")), text_of(messages[-2].get("content"))
    expected = answer_text(request)
    if not ARITHMETIC.search(request) or expected in draft:
        return {"issues": [], "score": 9, "verdict": "ready", "summary": "The answer is correct."}
    return {"issues": [{"severity": "high", "problem": "The result is wrong.", "fix": "Write: " + expected}],
            "score": 3, "verdict": "revise", "summary": "The arithmetic is wrong."}


def revising(messages):
    """True when the turn before the last is a review (a JSON object with a verdict): the reply is
    then the answer to the request that review was about (the fifth turn from the end)."""
    try:
        return len(messages) >= 5 and "verdict" in json.loads(text_of(messages[-2].get("content")))
    except (ValueError, TypeError):
        return False


def pieces(text):
    """Whitespace words, each but the last with the white space that follows it."""
    return re.findall(r"\S+\s*", text.strip())


def plan(body, text, thinking, tools, reply=None, call=None):
    """The events to emit, cut at max_tokens: [(kind, piece, tokens)], finish_reason. A given reply
    replaces the answer; a given call is made as the tool call."""
    events = []
    if thinking:
        events += [("reasoning", p, 1) for p in pieces("Reading the question: " + " ".join(text.split()[:20]) + ".")]
    if call:
        events.append(("tool", call, max(1, len(call["function"]["arguments"].split()))))
    elif tools:
        name = (tools[0].get("function") or {}).get("name", "") if isinstance(tools[0], dict) else ""
        call = {"id": "call_%d" % next(IDS), "type": "function",
                "function": {"name": name, "arguments": json.dumps({"queries": [text]}, ensure_ascii=False)}}
        events.append(("tool", call, max(1, len(call["function"]["arguments"].split()))))
    else:
        events += [("content", p, 1) for p in pieces(reply if reply is not None else formatted(text, body.get("response_format")))]
    limit, used = body.get("max_tokens"), 0
    if isinstance(limit, int) and limit > 0:  # missing, 0 or -1: no limit
        for i, event in enumerate(events):
            used += event[2]
            if used > limit:
                return events[:i], "length"
    return events, "tool_calls" if tools or call else "stop"


def usage_and_timings(n_prompt, n_done):
    predicted_ms = n_done * TOKEN_MS
    per_second = 1000.0 / TOKEN_MS if n_done else 0.0
    usage = {"prompt_tokens": n_prompt, "completion_tokens": n_done,
             "total_tokens": n_prompt + n_done, "tokens_per_second": per_second}
    # prompt_tokens repeats prompt_n: EngineClient.ParseEvent reads timings.prompt_tokens.
    timings = {"prompt_n": n_prompt, "prompt_tokens": n_prompt, "prompt_ms": n_prompt * PROMPT_MS,
               "predicted_n": n_done, "predicted_ms": predicted_ms,
               "predicted_per_second": per_second, "cache_n": 0}
    return usage, timings


# ── HTTP ─────────────────────────────────────────────────────────────────

class Handler(BaseHTTPRequestHandler):
    server_version = "SyrinixEngineStandIn/1.0"

    def log_message(self, fmt, *args):
        log("%s %s" % (time.strftime("%H:%M:%S"), fmt % args))

    def send_json(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, message, code, **extra):
        self.send_json(status, {"error": dict(message=message, code=code, **extra)})

    def loading(self):
        return time.monotonic() - STARTED < LOAD_SECONDS

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/health":
            if self.loading():
                progress = round(min(1.0, (time.monotonic() - STARTED) / LOAD_SECONDS), 3)
                return self.send_json(503, {"status": "loading", "progress": progress})
            return self.send_json(200, {"status": "ok"})
        if self.loading():
            return self.error(503, "loading model", "loading")
        if path == "/props":
            embedding = ARGS.embedding_model if ARGS.embedding_model and os.path.isfile(ARGS.embedding_model) else ""
            return self.send_json(200, {
                "n_ctx": ARGS.ctx_size, "model": os.path.basename(ARGS.model),
                "vision": {"status": "off", "max_tokens": 0},
                "embedding": {"status": "gpu" if embedding else "disabled", "weights": os.path.basename(embedding)}})
        self.error(404, "not found", "not_found")

    def do_POST(self):
        path = self.path.split("?")[0]
        routes = {"/v1/chat/completions": self.chat, "/v1/completions": self.completions,
                  "/v1/embeddings": self.embeddings, "/v1/apply-template": self.apply_template,
                  "/tokenize": self.tokenize}
        if path not in routes:
            return self.error(404, "not found", "not_found")
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
        except (ValueError, UnicodeDecodeError):
            body = None
        if not isinstance(body, dict):
            return self.error(400, "the request body is not a JSON object", "invalid_request")
        if self.loading():
            return self.error(503, "loading model", "loading")
        try:
            routes[path](body)
        except (BrokenPipeError, ConnectionResetError):
            log("client closed the connection")

    def chat(self, body):
        messages = body.get("messages")
        if not isinstance(messages, list) or not messages:
            return self.error(400, "messages must be a non-empty list", "invalid_request")
        messages = [m for m in messages if isinstance(m, dict)]
        users = [i for i, m in enumerate(messages) if m.get("role") == "user"]
        last = users[-1] if users else len(messages) - 1
        text = text_of(messages[last].get("content")) if messages else ""
        answered = any(m.get("role") == "tool" for m in messages[last + 1:])
        tools = body.get("tools") if isinstance(body.get("tools"), list) and body.get("tools") else None
        wants_tool = tools and not answered and re.search(r"search|latest", text, re.I)
        system = " ".join(text_of(m.get("content")) for m in messages if m.get("role") == "system")
        code = re.search(r"`([^`]+)`", text)
        offered = [(t.get("function") or {}).get("name") for t in tools or [] if isinstance(t, dict)]
        first = next((text_of(m.get("content")) for m in messages if m.get("role") == "user"), "")
        calls = [c for c in re.findall(r"`(\w+) (\{[^`]*\})`", first) if c[0] in offered]
        done = sum(1 for m in messages if m.get("role") == "user") - 1
        if calls and done < len(calls):
            # A task that quotes tool calls (`name {json}`): each turn makes the next one, a result coming back as the next user turn.
            call = {"id": "call_%d" % next(IDS), "type": "function", "function": {"name": calls[done][0], "arguments": calls[done][1]}}
            return self.generate(body, prompt_tokens(messages), text, False, None, chat=True, call=call)
        quoted = [l.strip() for l in text.splitlines() if l.strip().startswith("{") and l.strip().endswith("}")]
        if JSON_LINES in system.lower() and quoted:
            # JSON lines asked for (the companion, the item extractor): the ones the message quotes, one a line.
            return self.generate(body, prompt_tokens(messages), text, bool(body.get("enable_thinking")), None,
                                 chat=True, reply="\n".join(quoted))
        if ANALYST in system and code and not any(m.get("role") == "assistant" for m in messages):
            # The data analyst's first turn: the code the question quotes, as the fenced block it asks for.
            return self.generate(body, prompt_tokens(messages), text, bool(body.get("enable_thinking")), None,
                                 chat=True, reply="```python\n" + code.group(1) + "\n```")
        response_format = body.get("response_format") if isinstance(body.get("response_format"), dict) else {}
        reply = None
        if (response_format.get("json_schema") or {}).get("name") == "ReviewVerdict" and len(messages) >= 3:
            reply = json.dumps(review(messages), ensure_ascii=False)
        elif revising(messages):
            text = text_of(messages[-5].get("content"))
        self.generate(body, prompt_tokens(messages), text, bool(body.get("enable_thinking")),
                      tools if wants_tool else None, chat=True, reply=reply)

    def completions(self, body):
        prompt = body.get("prompt", "")
        text = " ".join(map(str, prompt)) if isinstance(prompt, list) else str(prompt)
        self.generate(body, math.ceil(len(text) / 4), text, False, None, chat=False)

    def generate(self, body, n_prompt, text, thinking, tools, chat, reply=None, call=None):
        if n_prompt > ARGS.ctx_size:
            return self.error(400, "the request exceeds the available context size", "context_length_exceeded",
                              n_prompt_tokens=n_prompt, n_ctx=ARGS.ctx_size)
        events, finish = plan(body, text, thinking, tools, reply, call)
        n_done = sum(e[2] for e in events)
        usage, timings = usage_and_timings(n_prompt, n_done)
        model = body.get("model") if isinstance(body.get("model"), str) else os.path.basename(ARGS.model)
        head = {"id": ("chatcmpl-%d" if chat else "cmpl-%d") % next(IDS), "object": "text_completion",
                "created": int(time.time()), "model": model}
        if not body.get("stream"):
            if chat:
                message = {"role": "assistant", "content": "".join(p for k, p, _ in events if k == "content")}
                if thinking:
                    message["reasoning_content"] = "".join(p for k, p, _ in events if k == "reasoning")
                calls = [p for k, p, _ in events if k == "tool"]
                if calls:
                    message["content"] = None
                    message["tool_calls"] = calls
                choice = {"index": 0, "message": message, "finish_reason": finish}
                head["object"] = "chat.completion"
            else:
                choice = {"index": 0, "text": "".join(p for k, p, _ in events if k == "content"), "finish_reason": finish}
            return self.send_json(200, dict(head, choices=[choice], usage=usage, timings=timings))

        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        if chat:
            head["object"] = "chat.completion.chunk"

        def send(choice, extra):
            chunk = dict(head, choices=[dict({"index": 0}, **choice)], **extra)
            self.wfile.write(b"data: " + json.dumps(chunk, ensure_ascii=False).encode("utf-8") + b"\n\n")
            self.wfile.flush()

        if chat:
            send({"delta": {"role": "assistant"}, "finish_reason": None}, {"usage": usage_and_timings(n_prompt, 0)[0]})
        count = 0
        for kind, piece, tokens in events:
            time.sleep(TOKEN_MS / 1000.0)
            count += tokens
            if not chat:
                choice = {"text": piece}
            elif kind == "tool":
                choice = {"delta": {"tool_calls": [dict(piece, index=0)]}}
            else:
                choice = {"delta": {"reasoning_content" if kind == "reasoning" else "content": piece}}
            send(dict(choice, finish_reason=None), {"usage": usage_and_timings(n_prompt, count)[0]})
        send({"delta": {}, "finish_reason": finish} if chat else {"text": "", "finish_reason": finish},
             {"usage": usage, "timings": timings})
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()
        self.close_connection = True

    def embeddings(self, body):
        inputs = body.get("input")
        inputs = [inputs] if isinstance(inputs, str) else inputs
        if not isinstance(inputs, list) or not all(isinstance(s, str) for s in inputs):
            return self.error(400, "input must be a string or a list of strings", "invalid_request")
        data, n_words = [], 0
        for i, text in enumerate(inputs):
            vector = [0.0] * DIM
            words = re.findall(r"\w+", text.lower())
            n_words += len(words)
            for word in words:
                vector[int.from_bytes(hashlib.sha256(word.encode("utf-8")).digest()[:4], "little") % DIM] += 1.0
            norm = math.sqrt(sum(v * v for v in vector))
            vector = [v / norm for v in vector] if norm else [1.0] + [0.0] * (DIM - 1)
            if body.get("format") == "float32le":
                embedding = base64.b64encode(struct.pack("<%df" % DIM, *vector)).decode("ascii")
            else:
                embedding = vector
            data.append({"object": "embedding", "index": i, "embedding": embedding})
        self.send_json(200, {"object": "list", "data": data, "usage": {"prompt_tokens": n_words}})

    def apply_template(self, body):
        messages = body.get("messages") if isinstance(body.get("messages"), list) else []
        self.send_json(200, {"totalTokens": prompt_tokens(messages)})

    def tokenize(self, body):
        content = body.get("content") if isinstance(body.get("content"), str) else ""
        self.send_json(200, {"tokens": list(range(len(content.split())))})


def main():
    global ARGS, STARTED
    parser = argparse.ArgumentParser(description="Stand-in for the inference engine.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--model", required=True)
    parser.add_argument("--ctx-size", type=int, default=4096)
    parser.add_argument("--embedding-model", default="")
    ARGS = parser.parse_args()
    if not os.path.isfile(ARGS.model):
        log("error: model file not found: %s" % ARGS.model)
        sys.exit(1)
    if ARGS.embedding_model and not os.path.isfile(ARGS.embedding_model):
        log("warning: embedding model file not found, embeddings stay disabled: %s" % ARGS.embedding_model)
    server = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    server.daemon_threads = True
    STARTED = time.monotonic()
    print("engine stand-in listening on http://%s:%d model=%s n_ctx=%d"
          % (ARGS.host, server.server_address[1], os.path.basename(ARGS.model), ARGS.ctx_size), flush=True)
    loaded = threading.Timer(LOAD_SECONDS, lambda: print("model loaded: %s" % os.path.basename(ARGS.model), flush=True))
    loaded.daemon = True
    loaded.start()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
