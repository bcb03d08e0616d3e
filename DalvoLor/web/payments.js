// Credit top-up: lists the products, creates an order (WeChat shows a QR code, Alipay opens the
// checkout in the browser), checks orders and shows the credit history. Every call is a
// payment-request with a numeric requestId; the reply is the payment-result with the same id.
(function () {
  'use strict';
  var Y = window.ygy;
  var nextId = 1, waiting = {};
  Y.state.paymentOpen = false;

  function pay(button, operation, fields) {
    var requestId = String(nextId++);
    waiting[requestId] = operation;
    Y.message('paymentMessage', '处理中…');
    Y.act(button, 'payment-request', Object.assign({ requestId: requestId, operation: operation }, fields || {}));
  }
  Y.$('paymentProducts').addEventListener('click', function (event) { pay(event.target, 'products'); });
  Y.$('paymentHistory').addEventListener('click', function (event) { pay(event.target, 'history'); });
  Y.$('paymentActive').addEventListener('click', function (event) { pay(event.target, 'active'); });

  function listOf(payload) {
    if (Array.isArray(payload)) return payload;
    payload = payload || {};
    return payload.items || payload.products || payload.orders || payload.records || [];
  }

  function buyButton(item) {
    var code = item.productCode || item.code;
    var button = Y.el('button', { type: 'button', text: '购买' });
    button.addEventListener('click', function () {
      var fields = { productCode: code, provider: Y.$('paymentProvider').value };
      if (code === 'ai_credits_custom') fields.amountFen = String(Math.round(Number(Y.$('paymentCustomYuan').value) * 10) * 10);
      pay(button, 'create', fields);
    });
    return button;
  }

  function orderButton(orderNo) {
    var button = Y.el('button', { type: 'button', text: '查询支付结果' });
    button.addEventListener('click', function () { pay(button, 'order', { orderNo: orderNo }); });
    return button;
  }

  function showOrder(order) {
    var box = Y.$('paymentOrder');
    box.textContent = '';
    Y.state.paymentOpen = false;
    if (!order) return;
    var orderNo = order.orderNo || '';
    var link = order.codeUrl || order.qrCode || order.qrCodeUrl || order.payUrl || order.url || '';
    box.appendChild(Y.details(order));
    if (order.provider === 'alipay' && link) {
      var requestId = String(nextId++);
      waiting[requestId] = 'open-alipay';
      Y.post('payment-request', { requestId: requestId, operation: 'open-alipay', url: link });
    } else if (link) {
      box.appendChild(Y.el('p', { text: '请使用微信扫码支付：' }));
      box.appendChild(Y.qrCanvas(link, 4));
      Y.state.paymentOpen = true;
    }
    if (orderNo) {
      box.appendChild(Y.el('div', { className: 'row' }, [orderButton(orderNo), Y.actionButton('复制订单号', 'copy-text', { value: orderNo })]));
    }
  }

  Y.on('payment-result', function (message) {
    if (message.native || !(message.requestId in waiting)) return;
    delete waiting[message.requestId];
    if (message.error) { Y.message('paymentMessage', message.message, true); return; }
    Y.message('paymentMessage', '');
    var payload = message.payload || {};
    var box = Y.$('paymentList');
    if (message.operation === 'products' || message.operation === 'history' || message.operation === 'active') {
      box.textContent = '';
      var items = listOf(payload);
      if (!items.length) box.appendChild(Y.el('p', { className: 'muted', text: '暂无记录。' }));
      items.forEach(function (item) {
        var card = Y.el('div', { className: 'card' }, [Y.details(item)]);
        if (message.operation === 'products' && (item.productCode || item.code)) card.appendChild(buyButton(item));
        if (message.operation === 'active' && item.orderNo) card.appendChild(orderButton(item.orderNo));
        box.appendChild(card);
      });
    } else if (message.operation === 'create') {
      showOrder(payload.order || payload);
    } else if (message.operation === 'order') {
      var order = payload.order || payload;
      var paid = /paid|success|completed/i.test(String(order.status || ''));
      Y.message('paymentMessage', paid ? '支付成功，积分已到账。' : '订单状态：' + (order.status || '未支付'));
      if (paid) { showOrder(null); Y.post('refresh-account-center'); }
    } else if (message.operation === 'open-alipay') {
      Y.message('paymentMessage', '已在浏览器打开支付宝，支付完成后点“查询支付结果”。');
    }
  });
})();
