# The analyst helper LabRunner runs on the Python runtime (embedded in the program, written beside its data).
"""python LabHelper.py <request file>

The request (JSON) names a command: the profile command profiles the data file; any other runs the
request's Python code against the data with the API ChatLoop's prompt describes (table, num, date,
counts, show, chart, numpy). The reply (JSON) goes to the file LAB_REPLY names; the request and reply
keys come from LAB_KEYS, as SandboxLauncher sets them from LabRunner's.
"""
import collections, contextlib, csv, datetime, heapq, io, itertools, json, math, os, re, statistics, sys, time, traceback
from collections import Counter, defaultdict

import numpy as np

K = json.loads(os.environ["LAB_KEYS"])
MAX_SHOW_ROWS = 200
MAX_CHART_POINTS = 60
MAX_READ_ROWS = 1_000_000


# ── Reading the data ─────────────────────────────────────────────────────

def read_text(path):
    with open(path, "rb") as f:
        raw = f.read()
    for encoding in ("utf-8-sig", "cp1252", "latin-1"):
        try:
            return raw.decode(encoding)
        except UnicodeDecodeError:
            continue


def rows_of_records(records):
    columns = []
    for r in records:
        for k in (r if isinstance(r, dict) else {}):
            if k not in columns:
                columns.append(k)
    rows = [["" if r.get(c) is None else str(r.get(c)) for c in columns] for r in records if isinstance(r, dict)]
    return columns, rows


def read_table(path):
    """(columns, rows) of a CSV/TSV/text table or a JSON list of objects."""
    text = read_text(path)
    stripped = text.lstrip()
    if stripped.startswith("[") or stripped.startswith("{"):
        data = json.loads(text)
        if isinstance(data, dict):
            data = next((v for v in data.values() if isinstance(v, list)), [data])
        return rows_of_records(data)
    sample = text[:20000]
    try:
        dialect = csv.Sniffer().sniff(sample, delimiters=",;\t|")
    except csv.Error:
        dialect = csv.excel_tab if sample.count("\t") > sample.count(",") else csv.excel
    reader = csv.reader(io.StringIO(text), dialect)
    all_rows = [r for r in itertools.islice(reader, MAX_READ_ROWS + 1) if any(c.strip() for c in r)]
    if not all_rows:
        return [], []
    header = [h.strip() or "column%d" % (i + 1) for i, h in enumerate(all_rows[0])]
    width = len(header)
    rows = [(r + [""] * width)[:width] for r in all_rows[1:]]
    return header, rows


# ── The API the model's code uses ────────────────────────────────────────

NUMBER = re.compile(r"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$")


def num(s):
    """A number from text: currency signs, thousands separators, spaces and % are dropped; nan when none."""
    if s is None:
        return math.nan
    if isinstance(s, (int, float)):
        return float(s)
    t = str(s).strip()
    negative = t.startswith("(") and t.endswith(")")
    t = re.sub(r"[^\d.,eE+-]", "", t.strip("()"))
    if "," in t and "." in t:
        t = t.replace(",", "") if t.rfind(".") > t.rfind(",") else t.replace(".", "").replace(",", ".")
    elif t.count(",") == 1 and len(t.split(",")[1]) != 3:
        t = t.replace(",", ".")
    else:
        t = t.replace(",", "")
    if not NUMBER.match(t):
        return math.nan
    value = float(t)
    return -value if negative else value


DATE_FORMATS = ("%Y-%m-%d", "%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M", "%Y-%m-%dT%H:%M:%S", "%Y-%m-%dT%H:%M:%SZ",
                "%Y/%m/%d", "%Y.%m.%d", "%d.%m.%Y", "%d/%m/%Y", "%m/%d/%Y", "%d-%m-%Y", "%d.%m.%Y %H:%M",
                "%d/%m/%Y %H:%M", "%m/%d/%Y %H:%M", "%d %b %Y", "%b %d, %Y", "%d %B %Y", "%B %d, %Y")


def date(s):
    """A datetime from text, or None."""
    if isinstance(s, datetime.datetime):
        return s
    t = str(s or "").strip()
    if len(t) < 6 or not any(c.isdigit() for c in t):
        return None
    for fmt in DATE_FORMATS:
        try:
            return datetime.datetime.strptime(t, fmt)
        except ValueError:
            pass
    try:
        return datetime.datetime.fromisoformat(t)
    except ValueError:
        return None


def counts(values, n=10):
    return Counter(values).most_common(n)


class Table:
    def __init__(self, columns, rows):
        self.columns = list(columns)
        self.rows = rows

    def __len__(self):
        return len(self.rows)

    def _index(self, name):
        if name in self.columns:
            return self.columns.index(name)
        lowered = [c.lower() for c in self.columns]
        if str(name).lower() in lowered:
            return lowered.index(str(name).lower())
        raise KeyError("no column %r; the columns are %s" % (name, self.columns))

    def col(self, name):
        i = self._index(name)
        return [r[i] for r in self.rows]

    def num(self, name):
        return np.array([num(v) for v in self.col(name)], dtype=float)

    def dates(self, name):
        return [date(v) for v in self.col(name)]

    def dicts(self):
        return (dict(zip(self.columns, r)) for r in self.rows)

    def where(self, fn):
        return Table(self.columns, [r for r in self.rows if fn(dict(zip(self.columns, r)))])


SHOWN = {"tables": [], "charts": []}


def cell(v):
    if v is None:
        return ""
    if isinstance(v, float) and math.isnan(v):
        return ""
    if isinstance(v, (float, np.floating)):
        return "%.6g" % v
    return str(v)


def show(rows, columns=None, title=""):
    rows = list(rows)[:MAX_SHOW_ROWS]
    if rows and isinstance(rows[0], dict):
        columns = columns or list(rows[0].keys())
        rows = [[r.get(c) for c in columns] for r in rows]
    rows = [[cell(v) for v in (r if isinstance(r, (list, tuple)) else [r])] for r in rows]
    if columns is None:
        columns = ["column%d" % (i + 1) for i in range(max((len(r) for r in rows), default=0))]
    SHOWN["tables"].append({K["title"]: str(title), K["columns"]: [str(c) for c in columns], K["rows"]: rows})


def chart(title, labels, values, kind="bar"):
    labels = [cell(l) for l in list(labels)[:MAX_CHART_POINTS]]
    points = []
    for v in list(values)[:MAX_CHART_POINTS]:
        x = num(v)
        points.append(None if math.isnan(x) else x)
    SHOWN["charts"].append({K["title"]: str(title), K["kind"]: kind, K["labels"]: labels, K["values"]: points})


# ── Commands ─────────────────────────────────────────────────────────────

def profile(path):
    started = time.monotonic()
    columns, rows = read_table(path)
    described = []
    for i, name in enumerate(columns):
        values = [r[i].strip() for r in rows]
        filled = [v for v in values if v]
        numbers = [num(v) for v in filled]
        dates = [date(v) for v in filled] if filled and any(math.isnan(x) for x in numbers) else []
        column = {"name": name, "unique": len(set(filled)), "empty": len(values) - len(filled)}
        if filled and not any(math.isnan(x) for x in numbers):
            column.update(type="Zahl", min=min(numbers), max=max(numbers), mean=statistics.fmean(numbers),
                          sum=math.fsum(numbers), median=statistics.median(numbers))
        elif dates and all(d is not None for d in dates):
            column.update(type="Datum/Zeit", first=min(dates).isoformat(sep=" "), last=max(dates).isoformat(sep=" "))
        else:
            column.update(type="Text", first=filled[0] if filled else None, last=filled[-1] if filled else None,
                          top=[[v, n] for v, n in Counter(filled).most_common(5)])
        described.append(column)
    seen, duplicates = set(), 0
    for r in rows:
        key = tuple(r)
        duplicates += key in seen
        seen.add(key)
    return {"name": os.path.basename(path), "rows": len(rows), "rows_read": len(rows), "bytes": os.path.getsize(path),
            "duplicates": duplicates, "note": "", "columns": described, "sample": rows[:5],
            "seconds": round(time.monotonic() - started, 3)}


def run(request):
    data = request.get(K["data"])
    items_path = request.get(K["items"])
    items = None
    if items_path:
        with open(items_path, encoding="utf-8-sig") as f:
            items = json.load(f)
    data_path = data or items_path

    def table(path=None):
        return Table(*read_table(path or data_path))

    scope = {"__name__": "__lab__", "DATA": data_path, "ITEMS": items, "table": table, "Table": Table, "num": num,
             "date": date, "counts": counts, "show": show, "chart": chart, "np": np, "math": math,
             "statistics": statistics, "collections": collections, "Counter": Counter, "defaultdict": defaultdict,
             "datetime": datetime, "re": re, "json": json, "csv": csv, "itertools": itertools, "heapq": heapq}
    out = io.StringIO()
    error = None
    try:
        with contextlib.redirect_stdout(out):
            exec(compile(request.get(K["code"]) or "", "<analysis>", "exec"), scope)
    except Exception as e:
        frames = [f for f in traceback.extract_tb(e.__traceback__) if f.filename == "<analysis>"]
        where = " (line %d)" % frames[-1].lineno if frames else ""
        error = "%s: %s%s" % (type(e).__name__, e, where)
    return out.getvalue(), error


def main():
    reply_path = os.environ["LAB_REPLY"]
    reply = {K["ok"]: False, K["output"]: "", K["error"]: None}
    try:
        with open(sys.argv[1], encoding="utf-8-sig") as f:
            request = json.load(f)
        if request.get(K["command"]) == K["profile"]:
            reply[K["profile"]] = profile(request.get(K["data"]))
            reply[K["ok"]] = True
        else:
            output, error = run(request)
            reply.update({K["ok"]: error is None, K["output"]: output, K["error"]: error})
    except Exception as e:
        reply[K["error"]] = "%s: %s" % (type(e).__name__, e)
    reply[K["tables"]] = SHOWN["tables"]
    reply[K["charts"]] = SHOWN["charts"]
    with open(reply_path + ".part", "w", encoding="utf-8") as f:
        json.dump(reply, f, ensure_ascii=False, default=cell)
    os.replace(reply_path + ".part", reply_path)


if __name__ == "__main__":
    main()
