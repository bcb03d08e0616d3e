// Marketing activities: read once the host reports the network ready, and on request.
(function () {
  'use strict';
  var Y = window.ygy;
  var loaded = false;
  Y.on('workspace-network-ready', function () {
    if (!loaded) Y.post('refresh-activities');
    loaded = true;
  });
  Y.on('activities', function (message) {
    var box = Y.$('activityList');
    box.textContent = '';
    if (message.error) { box.appendChild(Y.el('p', { className: 'error', text: '活动暂时无法读取，请稍后重试。' })); return; }
    var payload = message.payload || {};
    var items = payload.items || payload.activities || [];
    if (!items.length) { box.appendChild(Y.el('p', { className: 'muted', text: '暂无活动。' })); return; }
    items.forEach(function (item) {
      box.appendChild(Y.el('div', { className: 'card' }, [
        Y.el('strong', { text: item.title || item.name || '' }),
        Y.el('div', { text: item.description || item.summary || '' })
      ]));
    });
  });
})();
