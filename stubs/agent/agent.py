#!/usr/bin/env python3
# Stand-in for the bundled coding-agent program that CodeTaskManager starts through JsonProcessHost.
"""
A plain coding agent. It speaks the program's line-JSON protocol over stdin/stdout: JSON objects in,
one JSON object per line out. Message keys and type names are hidden strings of the program, so
they are read from vocab.json beside this file (written by the test from the same UiText members),
keyed by the plain names used below; "newline" is the terminator the program puts after its messages.

For each prompt, whose first line names a file (relative to the working folder) and whose other
lines are that file's new text, it:
  reports the session (system/init), says what it will do and calls the write tool (assistant),
  asks permission for that call (control request "can use tool") and waits for the answer;
  allowed: writes the file, sends the tool result with the change (created, or a patch of hunks),
           a closing text and a success result;
  denied:  sends the tool result as an error and, unless the answer also interrupts, a success
           result saying nothing changed; with an interrupt, a result with subtype "interrupted".
An interrupt request while it waits ends the turn the same way. Other control requests are answered
with success.
"""
import difflib
import json
import os
import sys
import uuid

V = json.load(open(os.path.join(os.path.dirname(os.path.realpath(__file__)), "vocab.json"), encoding="utf-8"))
session = str(uuid.uuid4())
pending = None   # the permission request waiting for its answer


def send(obj):
    sys.stdout.buffer.write(json.dumps(obj, ensure_ascii=False).encode("utf-8") + b"\n")
    sys.stdout.buffer.flush()


def respond(request_id, data=None):
    send({V["type"]: V["control_response"], V["response"]: {V["subtype"]: V["success"], V["request_id"]: request_id, V["response"]: data or {}}})


def text_message(text):
    send({V["type"]: V["assistant"], V["parent"]: None,
          V["message"]: {V["id"]: "msg_" + uuid.uuid4().hex[:12], V["content"]: [{V["type"]: V["text"], V["text"]: text}]}})


def result(text, ok=True):
    send({V["type"]: V["result"], V["subtype"]: V["success"] if ok else "interrupted", V["is_error"]: not ok,
          V["result"]: text, V["session_id"]: session, V["usage"]: {V["output_tokens"]: len(text.split())}})


def tool_result(tool_id, text, error, change=None):
    msg = {V["type"]: V["user"], V["message"]: {V["content"]: [
        {V["type"]: V["tool_result"], V["tool_use_id"]: tool_id, V["content"]: text, V["is_error"]: error}]}}
    if change is not None:
        msg[V["tool_use_result"]] = change
    send(msg)


def prompt(text):
    global pending
    first, _, body = text.partition("\n")
    name = first.strip()
    path = os.path.join(os.getcwd(), name)
    tool_id = "toolu_" + uuid.uuid4().hex[:12]
    tool_input = {V["file_path"]: path, V["content"]: body}
    send({V["type"]: V["system"], V["subtype"]: V["init"], V["session_id"]: session})
    send({V["type"]: V["assistant"], V["parent"]: None, V["message"]: {V["id"]: "msg_" + uuid.uuid4().hex[:12], V["content"]: [
        {V["type"]: V["text"], V["text"]: "I will write " + name + "."},
        {V["type"]: V["tool_use"], V["id"]: tool_id, V["name"]: V["write"], V["input"]: tool_input}]}})
    request_id = "req_" + uuid.uuid4().hex[:8]
    pending = (request_id, tool_id, name, path, tool_input)
    send({V["type"]: V["control_request"], V["request_id"]: request_id, V["request"]: {
        V["subtype"]: V["can_use_tool"], V["tool_name"]: V["write"], V["input"]: tool_input, V["tool_use_id"]: tool_id}})


def answer(data):
    global pending
    _, tool_id, name, path, tool_input = pending
    pending = None
    if data.get(V["behavior"]) != V["allow"]:
        tool_result(tool_id, data.get(V["message"]) or "Permission denied.", True)
        if data.get(V["interrupt"]):
            result("Interrupted.", False)
        else:
            text_message(name + " is unchanged.")
            result(name + " is unchanged.")
        return
    new = (data.get(V["updated_input"]) or tool_input).get(V["content"], "")
    old = open(path, encoding="utf-8").read() if os.path.exists(path) else None
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8", newline="") as f:
        f.write(new)
    if old is None:
        change = {V["type"]: V["create"], V["content"]: new}
    else:
        a, b = old.splitlines(), new.splitlines()
        hunks = []
        for group in difflib.SequenceMatcher(None, a, b).get_grouped_opcodes(3):
            lines = []
            for tag, i1, i2, j1, j2 in group:
                lines += [" " + l for l in a[i1:i2]] if tag == "equal" else []
                lines += ["-" + l for l in a[i1:i2]] if tag in ("replace", "delete") else []
                lines += ["+" + l for l in b[j1:j2]] if tag in ("replace", "insert") else []
            hunks.append({V["old_start"]: group[0][1] + 1, V["old_lines"]: group[-1][2] - group[0][1],
                          V["new_start"]: group[0][3] + 1, V["new_lines"]: group[-1][4] - group[0][3], V["lines"]: lines})
        change = {V["type"]: "update", V["patch"]: hunks}
    tool_result(tool_id, "Wrote " + name + ".", False, change)
    text_message("Wrote " + name + ".")
    result("Wrote " + name + ".")


def handle(msg):
    global pending
    kind = msg.get(V["type"])
    if kind == V["user"]:
        content = (msg.get(V["message"]) or {}).get(V["content"])
        if isinstance(content, str):
            prompt(content)
    elif kind == V["control_request"]:
        request = msg.get(V["request"]) or {}
        if request.get(V["subtype"]) == V["interrupt"] and pending is not None:
            tool_result(pending[1], "Interrupted.", True)
            pending = None
            result("Interrupted.", False)
        respond(msg.get(V["request_id"]))
    elif kind == V["control_response"]:
        response = msg.get(V["response"]) or {}
        if pending is not None and response.get(V["request_id"]) == pending[0]:
            answer(response.get(V["response"]) or {})


# Messages are read as whole JSON objects, skipping the terminator and white space between them.
decoder = json.JSONDecoder()
buffer = ""
stdin = os.fdopen(sys.stdin.fileno(), "rb", buffering=0)
incremental = __import__("codecs").getincrementaldecoder("utf-8")()
while True:
    chunk = stdin.read(65536)
    if not chunk:
        break
    buffer += incremental.decode(chunk)
    while True:
        stripped = buffer.lstrip()
        while V["newline"] and stripped.startswith(V["newline"]):
            stripped = stripped[len(V["newline"]):].lstrip()
        buffer = stripped
        if not buffer:
            break
        try:
            msg, end = decoder.raw_decode(buffer)
        except json.JSONDecodeError:
            break
        buffer = buffer[end:]
        if isinstance(msg, dict):
            handle(msg)
