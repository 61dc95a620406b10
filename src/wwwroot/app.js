// The functions the components call by name through IJSRuntime, and the calls back into their [JSInvokable] methods.

// Main: keys and the system colour scheme go to Main.Shortcut; a right-click on a table exports it through Main.ExportTable.
window.a5PageInit = function (main) {
    document.addEventListener('keydown', function (e) {
        if (e.key === 'Escape') main.invokeMethodAsync('Shortcut', 'Escape');
        else if (e.ctrlKey && e.key.toLowerCase() === 'p') { e.preventDefault(); main.invokeMethodAsync('Shortcut', 'p'); }
    });
    matchMedia('(prefers-color-scheme: dark)').addEventListener('change', function () {
        main.invokeMethodAsync('Shortcut', 'theme');
    });
    document.addEventListener('contextmenu', function (e) {
        var table = e.target.closest && e.target.closest('table');
        if (!table) return;
        e.preventDefault();
        var rows = Array.from(table.rows).map(function (r) {
            return Array.from(r.cells).map(function (c) { return c.innerText; });
        });
        main.invokeMethodAsync('ExportTable', 'csv', document.title, rows).then(function (path) { table.title = path; });
    });
};

// Sets the page's scheme and font size; gives whether the dark scheme is in effect.
window.a5SystemScheme = function (theme, fontSize, enterToSend) {
    var dark = theme === 'Dark' || (theme === 'Auto' && matchMedia('(prefers-color-scheme: dark)').matches);
    var root = document.documentElement;
    root.dataset.theme = dark ? 'dark' : 'light';
    root.style.fontSize = fontSize + 'px';
    window.a5EnterToSend = enterToSend;
    return dark;
};

// The prompt style's colours (PromptStyles.Css) as CSS variables.
window.a5ApplyCss = function (gradient, text, rail, shadow) {
    var s = document.documentElement.style;
    s.setProperty('--prompt-bg', gradient);
    s.setProperty('--prompt-text', text);
    s.setProperty('--prompt-rail', rail);
    s.setProperty('--prompt-shadow', shadow);
};

window.syrinix = {
    setMarkdown: function (el, html, streaming) {
        if (!el) return;
        el.innerHTML = html;
        el.classList.toggle('streaming', !!streaming);
    },
    copy: function (text) { return navigator.clipboard.writeText(text); },
    drawQr: function (canvas, text) { drawQr(canvas, text); },
    focus: function (el) { if (el) el.focus(); },
    clearAttach: function (input) { if (input) input.value = ''; }
};

// Anywhere page: records the next key with its modifiers as "Ctrl+Alt+Shift+Win+Key" for AnywherePage.HotkeyRecorded.
window.paintAnywhere = {
    beginRecord: function (page) {
        function onKey(e) {
            if (['Control', 'Alt', 'Shift', 'Meta'].indexOf(e.key) >= 0) return;
            e.preventDefault();
            e.stopPropagation();
            document.removeEventListener('keydown', onKey, true);
            if (e.key === 'Escape') { page.invokeMethodAsync('HotkeyRecorded', ''); return; }
            if (e.key === 'Delete' || e.key === 'Backspace') { page.invokeMethodAsync('HotkeyRecorded', 'Delete'); return; }
            var key = e.code.indexOf('Key') === 0 ? e.code.substring(3)
                : e.code.indexOf('Digit') === 0 ? e.code.substring(5)
                : e.code;
            var parts = [];
            if (e.ctrlKey) parts.push('Ctrl');
            if (e.altKey) parts.push('Alt');
            if (e.shiftKey) parts.push('Shift');
            if (e.metaKey) parts.push('Win');
            parts.push(key);
            page.invokeMethodAsync('HotkeyRecorded', parts.join('+'));
        }
        document.addEventListener('keydown', onKey, true);
    }
};

// Knowledge page: files dropped on the zone go one by one to DropFile as streams, then DropDone.
window.aiDrop = {
    attach: function (zone, page) {
        if (!zone) return;
        var first = !zone.aiDropPage;
        zone.aiDropPage = page;
        if (!first) return;
        zone.addEventListener('dragover', function (e) { e.preventDefault(); zone.classList.add('drop-hit'); });
        zone.addEventListener('dragleave', function () { zone.classList.remove('drop-hit'); });
        zone.addEventListener('drop', async function (e) {
            e.preventDefault();
            zone.classList.remove('drop-hit');
            var target = zone.aiDropPage;
            for (var file of Array.from(e.dataTransfer.files)) {
                await target.invokeMethodAsync('DropFile', file.name, file.size, DotNet.createJSStreamReference(file));
            }
            await target.invokeMethodAsync('DropDone');
        });
    }
};

window.aiFocus = function (el) { if (el) el.focus(); };

window.scrollPanelBottom = function () {
    var area = document.querySelector('.a5-page-area');
    if (area) area.scrollTop = area.scrollHeight;
};

// Message edit box: Enter (without Shift) and Escape go to MessageView.EditKey.
window.bubbleEdit = function (box, view) {
    if (!box) return;
    box.focus();
    box.selectionStart = box.selectionEnd = box.value.length;
    var first = !box.bubbleView;
    box.bubbleView = view;
    if (!first) return;
    box.addEventListener('keydown', function (e) {
        if ((e.key === 'Enter' && !e.shiftKey) || e.key === 'Escape') {
            e.preventDefault();
            box.bubbleView.invokeMethodAsync('EditKey', e.key);
        }
    });
};

window.bubbleCopy = function (text) { return navigator.clipboard.writeText(text); };

// A QR code (byte mode, error correction level L, mask 0) of text, drawn on the canvas.
function drawQr(canvas, text) {
    var m = qrMatrix(text), n = m.length;
    var scale = Math.max(1, Math.floor(Math.min(canvas.width, canvas.height) / (n + 8)));
    var ctx = canvas.getContext('2d');
    ctx.fillStyle = '#fff';
    ctx.fillRect(0, 0, canvas.width, canvas.height);
    ctx.fillStyle = '#000';
    for (var y = 0; y < n; y++)
        for (var x = 0; x < n; x++)
            if (m[y][x]) ctx.fillRect((x + 4) * scale, (y + 4) * scale, scale, scale);
}

function qrMatrix(text) {
    var ECC = [0, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30];
    var BLOCKS = [0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25];
    function rawModules(v) {
        var r = (16 * v + 128) * v + 64;
        if (v >= 2) { var a = Math.floor(v / 7) + 2; r -= (25 * a - 10) * a - 55; if (v >= 7) r -= 36; }
        return r;
    }
    function dataCodewords(v) { return Math.floor(rawModules(v) / 8) - ECC[v] * BLOCKS[v]; }
    function mul(x, y) {
        var z = 0;
        for (var i = 7; i >= 0; i--) { z = (z << 1) ^ ((z >>> 7) * 0x11D); z ^= ((y >>> i) & 1) * x; }
        return z;
    }

    var bytes = Array.from(new TextEncoder().encode(text));
    var ver = 1;
    while (4 + (ver < 10 ? 8 : 16) + bytes.length * 8 > dataCodewords(ver) * 8) ver++;

    // Data bits: mode, length, bytes, terminator, padding.
    var bits = [];
    function put(v, len) { for (var i = len - 1; i >= 0; i--) bits.push((v >>> i) & 1); }
    put(4, 4);
    put(bytes.length, ver < 10 ? 8 : 16);
    bytes.forEach(function (b) { put(b, 8); });
    var capacity = dataCodewords(ver) * 8;
    put(0, Math.min(4, capacity - bits.length));
    put(0, (8 - bits.length % 8) % 8);
    for (var pad = 0xEC; bits.length < capacity; pad ^= 0xEC ^ 0x11) put(pad, 8);
    var data = [];
    for (var i = 0; i < bits.length; i += 8) {
        var b = 0;
        for (var j = 0; j < 8; j++) b = (b << 1) | bits[i + j];
        data.push(b);
    }

    // Reed-Solomon blocks, interleaved.
    var ec = ECC[ver], nb = BLOCKS[ver], raw = Math.floor(rawModules(ver) / 8);
    var shortLen = Math.floor(raw / nb), numShort = nb - raw % nb;
    var div = [];
    for (i = 0; i < ec - 1; i++) div.push(0);
    div.push(1);
    for (var root = 1, r = 0; r < ec; r++) {
        for (j = 0; j < div.length; j++) { div[j] = mul(div[j], root); if (j + 1 < div.length) div[j] ^= div[j + 1]; }
        root = mul(root, 2);
    }
    var blocks = [];
    for (var k = 0, i = 0; i < nb; i++) {
        var d = data.slice(k, k + shortLen - ec + (i < numShort ? 0 : 1));
        k += d.length;
        var rem = div.map(function () { return 0; });
        d.forEach(function (x) {
            var f = x ^ rem.shift();
            rem.push(0);
            div.forEach(function (c, ci) { rem[ci] ^= mul(c, f); });
        });
        if (i < numShort) d.push(0);
        blocks.push(d.concat(rem));
    }
    var all = [];
    for (i = 0; i < blocks[0].length; i++)
        for (j = 0; j < nb; j++)
            if (i !== shortLen - ec || j >= numShort) all.push(blocks[j][i]);

    // Function patterns.
    var n = ver * 4 + 17, mod = [], fn = [];
    for (i = 0; i < n; i++) { mod.push(new Array(n).fill(false)); fn.push(new Array(n).fill(false)); }
    function set(x, y, dark) { mod[y][x] = dark; fn[y][x] = true; }
    for (i = 0; i < n; i++) { set(6, i, i % 2 === 0); set(i, 6, i % 2 === 0); }
    [[3, 3], [n - 4, 3], [3, n - 4]].forEach(function (c) {
        for (var dy = -4; dy <= 4; dy++)
            for (var dx = -4; dx <= 4; dx++) {
                var x = c[0] + dx, y = c[1] + dy, dist = Math.max(Math.abs(dx), Math.abs(dy));
                if (x >= 0 && x < n && y >= 0 && y < n) set(x, y, dist !== 2 && dist !== 4);
            }
    });
    var align = [];
    if (ver > 1) {
        var count = Math.floor(ver / 7) + 2;
        var step = ver === 32 ? 26 : Math.ceil((ver * 4 + 4) / (count * 2 - 2)) * 2;
        align = [6];
        for (var pos = n - 7; align.length < count; pos -= step) align.splice(1, 0, pos);
    }
    align.forEach(function (ax, ai) {
        align.forEach(function (ay, aj) {
            if ((ai === 0 && aj === 0) || (ai === 0 && aj === align.length - 1) || (ai === align.length - 1 && aj === 0)) return;
            for (var dy = -2; dy <= 2; dy++)
                for (var dx = -2; dx <= 2; dx++)
                    set(ax + dx, ay + dy, Math.max(Math.abs(dx), Math.abs(dy)) !== 1);
        });
    });
    // Format bits: level L (01), mask 0.
    var fdata = 1 << 3, frem = fdata;
    for (i = 0; i < 10; i++) frem = (frem << 1) ^ ((frem >>> 9) * 0x537);
    var fbits = ((fdata << 10) | frem) ^ 0x5412;
    function fbit(i) { return ((fbits >>> i) & 1) !== 0; }
    for (i = 0; i <= 5; i++) set(8, i, fbit(i));
    set(8, 7, fbit(6));
    set(8, 8, fbit(7));
    set(7, 8, fbit(8));
    for (i = 9; i < 15; i++) set(14 - i, 8, fbit(i));
    for (i = 0; i < 8; i++) set(n - 1 - i, 8, fbit(i));
    for (i = 8; i < 15; i++) set(8, n - 15 + i, fbit(i));
    set(8, n - 8, true);
    if (ver >= 7) {
        var vrem = ver;
        for (i = 0; i < 12; i++) vrem = (vrem << 1) ^ ((vrem >>> 11) * 0x1F25);
        var vbits = (ver << 12) | vrem;
        for (i = 0; i < 18; i++) {
            var bit = ((vbits >>> i) & 1) !== 0, a = n - 11 + i % 3, c = Math.floor(i / 3);
            set(a, c, bit);
            set(c, a, bit);
        }
    }

    // Codewords in the zigzag, then mask 0 over the data modules.
    for (var right = n - 1, bi = 0; right >= 1; right -= 2) {
        if (right === 6) right = 5;
        for (var vert = 0; vert < n; vert++)
            for (j = 0; j < 2; j++) {
                var x = right - j, y = ((right + 1) & 2) === 0 ? n - 1 - vert : vert;
                if (!fn[y][x] && bi < all.length * 8) { mod[y][x] = ((all[bi >>> 3] >>> (7 - (bi & 7))) & 1) === 1; bi++; }
            }
    }
    for (y = 0; y < n; y++)
        for (x = 0; x < n; x++)
            if (!fn[y][x] && (x + y) % 2 === 0) mod[y][x] = !mod[y][x];
    return mod;
}
