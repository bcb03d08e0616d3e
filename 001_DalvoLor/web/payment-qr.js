// Draws a payment link as a QR code (byte mode, error correction level M, versions 1-10, up to
// 213 bytes) on a canvas: ygy.qrCanvas(text, scale).
(function () {
  'use strict';
  var Y = window.ygy;
  // Per version: error correction codewords per block, then [block count, data codewords] groups.
  var BLOCKS = [null, [10, [1, 16]], [16, [1, 28]], [26, [1, 44]], [18, [2, 32]], [24, [2, 43]], [16, [4, 27]],
    [18, [4, 31]], [22, [2, 38], [2, 39]], [22, [3, 36], [2, 37]], [26, [4, 43], [1, 44]]];
  var ALIGN = [null, [], [6, 18], [6, 22], [6, 26], [6, 30], [6, 34], [6, 22, 38], [6, 24, 42], [6, 26, 46], [6, 28, 50]];

  var EXP = [], LOG = [];
  (function () {
    for (var i = 0, x = 1; i < 255; i++) { EXP[i] = x; LOG[x] = i; x <<= 1; if (x & 256) x ^= 0x11d; }
    for (i = 255; i < 512; i++) EXP[i] = EXP[i - 255];
  })();
  function mul(a, b) { return a && b ? EXP[LOG[a] + LOG[b]] : 0; }
  function ecc(data, count) {
    var gen = [1];
    for (var i = 0; i < count; i++) {
      var next = [];
      for (var j = 0; j <= gen.length; j++) next[j] = (gen[j] || 0) ^ mul(gen[j - 1] || 0, EXP[i]);
      gen = next;
    }
    var rem = data.concat(new Array(count).fill(0));
    for (i = 0; i < data.length; i++) {
      var factor = rem[i];
      if (factor) for (j = 0; j < gen.length; j++) rem[i + j] ^= mul(gen[j], factor);
    }
    return rem.slice(data.length);
  }

  function dataCapacity(version) {
    return BLOCKS[version].slice(1).reduce(function (sum, group) { return sum + group[0] * group[1]; }, 0);
  }

  function codewords(bytes, version) {
    var bits = [];
    function put(value, length) { for (var i = length - 1; i >= 0; i--) bits.push((value >>> i) & 1); }
    var capacity = dataCapacity(version);
    put(4, 4);
    put(bytes.length, version < 10 ? 8 : 16);
    bytes.forEach(function (b) { put(b, 8); });
    put(0, Math.min(4, capacity * 8 - bits.length));
    while (bits.length % 8) bits.push(0);
    var data = [];
    for (var i = 0; i < bits.length; i += 8) data.push(parseInt(bits.slice(i, i + 8).join(''), 2));
    for (var pad = 0; data.length < capacity; pad++) data.push(pad % 2 ? 0x11 : 0xec);
    var blocks = [], eccs = [], offset = 0, ecCount = BLOCKS[version][0];
    BLOCKS[version].slice(1).forEach(function (group) {
      for (var n = 0; n < group[0]; n++) {
        var block = data.slice(offset, offset + group[1]);
        offset += group[1];
        blocks.push(block);
        eccs.push(ecc(block, ecCount));
      }
    });
    var result = [];
    for (i = 0; i < 44; i++) blocks.forEach(function (block) { if (i < block.length) result.push(block[i]); });
    for (i = 0; i < ecCount; i++) eccs.forEach(function (block) { result.push(block[i]); });
    return result;
  }

  function bch(value, poly, shift) {
    var rem = value << shift;
    var top = poly.toString(2).length - 1;
    for (var i = 31 - Math.clz32(rem); i >= top; i--) if ((rem >>> i) & 1) rem ^= poly << (i - top);
    return (value << shift) | rem;
  }

  var MASKS = [
    function (r, c) { return (r + c) % 2 === 0; }, function (r) { return r % 2 === 0; },
    function (r, c) { return c % 3 === 0; }, function (r, c) { return (r + c) % 3 === 0; },
    function (r, c) { return (Math.floor(r / 2) + Math.floor(c / 3)) % 2 === 0; },
    function (r, c) { return (r * c) % 2 + (r * c) % 3 === 0; },
    function (r, c) { return ((r * c) % 2 + (r * c) % 3) % 2 === 0; },
    function (r, c) { return ((r + c) % 2 + (r * c) % 3) % 2 === 0; }
  ];

  function build(version, words, mask) {
    var size = version * 4 + 17;
    var dark = [], fixed = [];
    for (var i = 0; i < size; i++) { dark.push(new Array(size).fill(false)); fixed.push(new Array(size).fill(false)); }
    function set(r, c, value) { dark[r][c] = value; fixed[r][c] = true; }
    [[0, 0], [0, size - 7], [size - 7, 0]].forEach(function (corner) {
      for (var r = -1; r <= 7; r++) for (var c = -1; c <= 7; c++) {
        var y = corner[0] + r, x = corner[1] + c;
        if (y < 0 || x < 0 || y >= size || x >= size) continue;
        var ring = Math.max(Math.abs(r - 3), Math.abs(c - 3));
        set(y, x, ring !== 2 && ring !== 4);
      }
    });
    for (i = 8; i < size - 8; i++) { set(6, i, i % 2 === 0); set(i, 6, i % 2 === 0); }
    var last = ALIGN[version].length - 1;
    ALIGN[version].forEach(function (y, i) {
      ALIGN[version].forEach(function (x, j) {
        // The three corners hold finder patterns.
        if (i === 0 && (j === 0 || j === last) || i === last && j === 0) return;
        for (var r = -2; r <= 2; r++) for (var c = -2; c <= 2; c++) set(y + r, x + c, Math.max(Math.abs(r), Math.abs(c)) !== 1);
      });
    });
    var format = bch(mask, 0x537, 10) ^ 0x5412;
    for (i = 0; i < 15; i++) {
      var bit = ((format >>> i) & 1) === 1;
      set(i < 6 ? i : i < 8 ? i + 1 : size - 15 + i, 8, bit);
      set(8, i < 8 ? size - 1 - i : i < 9 ? 15 - i : 14 - i, bit);
    }
    set(size - 8, 8, true);
    if (version >= 7) {
      var info = bch(version, 0x1f25, 12);
      for (i = 0; i < 18; i++) {
        var b = ((info >>> i) & 1) === 1;
        set(Math.floor(i / 3), size - 11 + i % 3, b);
        set(size - 11 + i % 3, Math.floor(i / 3), b);
      }
    }
    var index = 0;
    for (var right = size - 1; right >= 1; right -= 2) {
      if (right === 6) right = 5;
      for (var step = 0; step < size; step++) {
        for (var k = 0; k < 2; k++) {
          var col = right - k;
          var row = ((right + 1) & 2) === 0 ? size - 1 - step : step;
          if (fixed[row][col]) continue;
          var on = index < words.length * 8 && ((words[index >>> 3] >>> (7 - (index & 7))) & 1) === 1;
          index++;
          dark[row][col] = on !== MASKS[mask](row, col);
        }
      }
    }
    return dark;
  }

  function penalty(m) {
    var size = m.length, score = 0, darkCount = 0;
    function lines(get) {
      for (var a = 0; a < size; a++) {
        var run = 1, line = [];
        for (var b = 0; b < size; b++) {
          line.push(get(a, b) ? 1 : 0);
          if (b > 0) {
            if (get(a, b) === get(a, b - 1)) { run++; if (run === 5) score += 3; else if (run > 5) score++; }
            else run = 1;
          }
        }
        var text = line.join('');
        score += 40 * ((text.match(/(?=10111010000|00001011101)/g) || []).length);
      }
    }
    lines(function (r, c) { return m[r][c]; });
    lines(function (c, r) { return m[r][c]; });
    for (var r = 0; r < size; r++) for (var c = 0; c < size; c++) {
      if (m[r][c]) darkCount++;
      if (r < size - 1 && c < size - 1 && m[r][c] === m[r][c + 1] && m[r][c] === m[r + 1][c] && m[r][c] === m[r + 1][c + 1]) score += 3;
    }
    return score + 10 * Math.floor(Math.abs(darkCount * 20 - size * size * 10) / (size * size));
  }

  // Returns the module matrix (true = dark) for text.
  Y.qrMatrix = function (text) {
    var bytes = Array.prototype.slice.call(new TextEncoder().encode(text));
    for (var version = 1; version <= 10; version++) {
      if (4 + (version < 10 ? 8 : 16) + bytes.length * 8 <= dataCapacity(version) * 8) break;
    }
    if (version > 10) throw new Error('付款链接过长，无法生成二维码。');
    var words = codewords(bytes, version), best = null, bestScore = Infinity;
    for (var mask = 0; mask < 8; mask++) {
      var matrix = build(version, words, mask), score = penalty(matrix);
      if (score < bestScore) { best = matrix; bestScore = score; }
    }
    return best;
  };

  Y.qrCanvas = function (text, scale) {
    var matrix = Y.qrMatrix(text), size = matrix.length, unit = scale || 4, quiet = 4;
    var canvas = document.createElement('canvas');
    canvas.width = canvas.height = (size + quiet * 2) * unit;
    var context = canvas.getContext('2d');
    context.fillStyle = '#fff';
    context.fillRect(0, 0, canvas.width, canvas.height);
    context.fillStyle = '#000';
    matrix.forEach(function (row, r) {
      row.forEach(function (on, c) { if (on) context.fillRect((c + quiet) * unit, (r + quiet) * unit, unit, unit); });
    });
    return canvas;
  };
})();
