// Converter page. Every request is {id, action, …}; the host answers one request at a time with
// {id, ok, status, message, payload, outputDirectory} and drops a request that arrives while it is
// busy, so requests are queued here and sent one after another. Drops on the window answer with
// id "native-drop".
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var queue = [], inFlight = '', nextId = 1, offset = 0, total = 0, busy = false, poll = 0, outputDirectory = '';

  function send(action, fields) {
    queue.push(Object.assign({ action: action }, fields || {}));
    pump();
  }
  function pump() {
    if (inFlight || !queue.length) return;
    var request = queue.shift();
    inFlight = request.id = 'c' + (nextId++);
    window.chrome.webview.postMessage(request);
  }
  function formatSize(bytes) {
    return bytes >= 1048576 ? (bytes / 1048576).toFixed(1) + ' MB' : Math.ceil((bytes || 0) / 1024) + ' KB';
  }
  function showFiles(files) {
    var body = $('files');
    body.textContent = '';
    files.forEach(function (file, index) {
      var row = document.createElement('tr');
      var result = file.ok === true ? '完成' + (file.warning ? '（' + file.warning + '）' : '') : file.ok === false ? file.error || '失败' : '待转换';
      [file.name || file.path, formatSize(file.size), result].forEach(function (text) {
        var cell = document.createElement('td');
        cell.textContent = text;
        row.appendChild(cell);
      });
      var action = document.createElement('td');
      if (file.ok === true && file.outputPath) {
        var reveal = document.createElement('button');
        reveal.type = 'button';
        reveal.textContent = '打开位置';
        reveal.addEventListener('click', function () { send('reveal', { index: offset + index }); });
        action.appendChild(reveal);
      }
      row.appendChild(action);
      body.appendChild(row);
    });
  }
  function show(reply) {
    outputDirectory = reply.outputDirectory || '';
    $('outputDirectory').textContent = outputDirectory || '未选择';
    var payload = reply.payload || null;
    var text = reply.message || (payload && payload.message) || '';
    $('message').textContent = text;
    $('message').className = reply.ok ? '' : 'error';
    if (!payload) return;
    busy = !!payload.busy;
    total = payload.total || 0;
    offset = payload.offset || 0;
    $('engine').textContent = '转换核心：' + (payload.engine || '');
    showFiles(payload.files || []);
    $('pageInfo').textContent = total ? (offset + 1) + '-' + Math.min(offset + 100, total) + ' / ' + total : '尚未添加文件';
    $('previousPage').disabled = offset === 0;
    $('nextPage').disabled = offset + 100 >= total;
    ['addFiles', 'addFolder', 'clearFiles', 'convert', 'chooseOutput'].forEach(function (id) { $(id).disabled = busy; });
    clearTimeout(poll);
    if (busy) poll = setTimeout(function () { send('read', { offset: offset }); }, 1000);
  }

  window.chrome.webview.addEventListener('message', function (event) {
    var reply = event.data || {};
    if (reply.id === inFlight) inFlight = '';
    show(reply);
    pump();
  });

  $('addFiles').addEventListener('click', function () { send('files'); });
  $('addFolder').addEventListener('click', function () { send('folder'); });
  $('chooseOutput').addEventListener('click', function () { send('output'); });
  $('clearFiles').addEventListener('click', function () { send('clear'); });
  $('convert').addEventListener('click', function () {
    var mode = document.querySelector('input[name="outputMode"]:checked').value;
    if (mode === 'custom' && !outputDirectory) { $('message').textContent = '请先选择保存文件夹。'; return; }
    send('convert', { targetVersion: $('targetVersion').value, outputMode: mode });
  });
  $('previousPage').addEventListener('click', function () { send('read', { offset: Math.max(0, offset - 100) }); });
  $('nextPage').addEventListener('click', function () { send('read', { offset: offset + 100 }); });

  // "ready" gets no reply, so it does not take the in-flight slot.
  window.chrome.webview.postMessage({ id: 'c0', action: 'ready' });
  send('status');
})();
