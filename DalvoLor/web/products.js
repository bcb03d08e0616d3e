// Main page of the software centre: message plumbing with the host, the product list, account,
// invite, organizer, settings, feedback and about views.
(function () {
  'use strict';
  var Y = window.ygy = window.ygy || {};
  var handlers = {};
  var pending = {};
  var nextRequest = 1;
  var progress = {};
  Y.state = { render: null, account: null, seats: null, accountId: '' };

  Y.$ = function (id) { return document.getElementById(id); };
  Y.post = function (action, data) {
    window.chrome.webview.postMessage(Object.assign({ action: action }, data || {}));
  };
  // Posts with a workspaceRequestId; the host answers workspace-host-operation-complete when the
  // action has finished, which calls done.
  Y.request = function (action, data, done) {
    var id = 'r' + (nextRequest++);
    pending[id] = done || true;
    Y.post(action, Object.assign({ workspaceRequestId: id }, data || {}));
    return id;
  };
  Y.pendingCount = function () { return Object.keys(pending).length; };
  Y.on = function (type, fn) { (handlers[type] = handlers[type] || []).push(fn); };
  Y.text = function (id, value) { Y.$(id).textContent = value == null ? '' : String(value); };
  Y.message = function (id, text, error) {
    var node = Y.$(id);
    node.textContent = text || '';
    node.className = error ? 'error' : '';
  };
  Y.el = function (tag, props, children) {
    var node = document.createElement(tag);
    Object.keys(props || {}).forEach(function (key) {
      if (key === 'text') node.textContent = props[key];
      else if (key === 'className') node.className = props[key];
      else node.setAttribute(key, props[key]);
    });
    (children || []).forEach(function (child) { if (child) node.appendChild(child); });
    return node;
  };
  Y.actionButton = function (label, action, payload, primary) {
    return Y.el('button', { type: 'button', text: label, 'data-action': action, 'data-payload': JSON.stringify(payload || {}), className: primary ? 'primary' : '' });
  };
  // Renders any server object as a nested definition list.
  Y.details = function (value) {
    if (value === null || value === undefined || value === '') return Y.el('span', { text: '—', className: 'muted' });
    if (typeof value !== 'object') return Y.el('span', { text: String(value) });
    var list = Y.el('dl', { className: 'details' });
    Object.keys(value).forEach(function (key) {
      list.appendChild(Y.el('dt', { text: key }));
      list.appendChild(Y.el('dd', {}, [Y.details(value[key])]));
    });
    return list;
  };
  Y.showView = function (name) {
    Array.prototype.forEach.call(document.querySelectorAll('main > section'), function (section) {
      section.hidden = section.id !== 'view-' + name;
    });
    Array.prototype.forEach.call(document.querySelectorAll('nav [data-view]'), function (button) {
      button.classList.toggle('current', button.getAttribute('data-view') === name);
    });
  };

  window.chrome.webview.addEventListener('message', function (event) {
    var message = event.data || {};
    var type = message.type || message.kind || '';
    if (type === 'workspace-host-operation-complete') {
      var done = pending[message.workspaceRequestId];
      delete pending[message.workspaceRequestId];
      if (typeof done === 'function') done();
    }
    (handlers[type] || []).forEach(function (fn) {
      try { fn(message); } catch (error) { Y.showError(error); }
    });
  });

  document.addEventListener('click', function (event) {
    var view = event.target.closest('[data-view]');
    if (view) Y.showView(view.getAttribute('data-view'));
    var hide = event.target.closest('[data-hide]');
    if (hide) Y.$(hide.getAttribute('data-hide')).hidden = true;
  });

  // ---- products -------------------------------------------------------------------------------
  function ordered(products, order) {
    var rank = {};
    (order || []).forEach(function (key, index) { rank[key] = index; });
    return products.slice().sort(function (a, b) {
      var x = a.key in rank ? rank[a.key] : 9999, y = b.key in rank ? rank[b.key] : 9999;
      return x - y;
    });
  }

  function productIcon(product, render) {
    var icon = Y.el('div', { className: 'icon' });
    var image = product.key.indexOf('photo') >= 0 ? render.photoIcon : product.key.indexOf('print') >= 0 ? render.printIcon : '';
    if (image) icon.appendChild(Y.el('img', { src: image, alt: '' }));
    else { icon.textContent = product.glyph || ''; icon.style.background = product.accent || 'var(--accent)'; }
    return icon;
  }

  function productCard(product, render) {
    var payload = { productKey: product.key };
    var buttons = Y.el('div', { className: 'row' });
    function add(label, action, primary, confirmText) {
      var button = Y.actionButton(label, action, payload, primary);
      if (confirmText) button.setAttribute('data-confirm', confirmText);
      if (render.busy) button.disabled = true;
      buttons.appendChild(button);
    }
    if (product.canAct && !product.noOperation) {
      if (product.usesRuntimeWorkspace) add(product.action || '启用', 'enable', true);
      else add(product.action || '安装', product.installed ? 'primary' : 'resolve-install', true);
    }
    if (product.canOpen && !product.usesRuntimeWorkspace) add('打开', 'open');
    if (product.canCreateShortcut) add('创建桌面快捷方式', 'create-desktop-shortcut');
    if (product.canRepair) add('修复', 'repair');
    if (product.installed && !product.rollbackBlockedReason && product.rollbackVersion)
      add('回退到 ' + product.rollbackVersion, 'confirm-rollback', false, '确定回退 ' + product.name + ' 到 ' + product.rollbackVersion + '？');
    if (product.canClearData) add('清除数据', 'confirm-clean-data', false, '确定清除 ' + product.name + ' 的用户数据？');
    if (product.installed) add('卸载', 'confirm-uninstall', false, '确定卸载 ' + product.name + '？');
    var notes = [];
    if (product.platformUpgradeRequired) notes.push('需要先更新平台');
    if (product.mandatoryUpdate) notes.push('必须更新后使用');
    if (product.automaticPaused) notes.push('自动更新已暂停');
    if (product.rollbackBlockedReason) notes.push('不能回退：' + product.rollbackBlockedReason);
    var bar = Y.el('div', { className: 'progress', id: 'progress-' + product.key });
    showProgress(bar, progress[product.key]);
    return Y.el('li', { className: 'card product' }, [
      productIcon(product, render),
      Y.el('div', { className: 'body' }, [
        Y.el('strong', { text: product.name }),
        Y.el('span', { className: 'muted', text: ' ' + (product.installedVersion ? '已装 ' + product.installedVersion + ' · ' : '') + '最新 ' + (product.version || '') }),
        Y.el('div', { text: product.description || '' }),
        Y.el('div', { className: 'muted', text: [product.status, product.downloadSizeLabel || product.packageSizeLabel].concat(notes).filter(Boolean).join(' · ') }),
        bar,
        buttons
      ])
    ]);
  }

  function showProgress(node, item) {
    node.textContent = '';
    if (!item || !item.visible) return;
    node.appendChild(Y.el('div', { text: (item.label || '') + ' ' + (item.detail || '') }));
    node.appendChild(Y.el('progress', { max: '100', value: String(item.percent || 0) }));
  }

  function renderOrder(render) {
    var list = Y.$('productOrder');
    list.textContent = '';
    ordered(render.products || [], render.productOrder).forEach(function (product) {
      var up = Y.el('button', { type: 'button', text: '上移' });
      var item = Y.el('li', { 'data-key': product.key }, [Y.el('span', { text: product.name + ' ' }), up]);
      up.addEventListener('click', function () { if (item.previousElementSibling) list.insertBefore(item, item.previousElementSibling); });
      list.appendChild(item);
    });
  }

  Y.on('render', function (render) {
    Y.state.render = render;
    document.documentElement.setAttribute('data-theme', render.theme === 'system' ? '' : render.theme);
    if (render.logo) Y.$('appLogo').src = render.logo;
    Y.text('appVersion', 'v' + render.version);
    Y.text('accountBadge', render.accountSignedIn ? render.accountName + (render.accountOffline ? '（离线）' : '') : '未登录');
    Y.text('catalogInfo', render.catalogLoading ? '正在读取软件列表…' : !render.hasCatalog ? (render.catalogAvailable ? '软件列表尚未读取。' : '软件目录暂不可用，请刷新重试。') : render.catalogCached ? '显示的是缓存的软件列表。' : '');
    var list = Y.$('productList');
    list.textContent = '';
    ordered(render.products || [], render.productOrder).forEach(function (product) { list.appendChild(productCard(product, render)); });
    Y.$('themeSelect').value = render.theme;
    Y.$('autoStart').checked = !!render.autoStart;
    Y.text('autoStartError', render.autoStartError || '');
    Y.text('installLocation', render.noFixedInstallLocation ? '' : '软件安装位置：' + (render.commonInstallLocation || '默认位置'));
    Y.text('platformUpdateStatus', render.platformUpdateStatus || (render.platformUpdateAvailable ? '发现新版本 v' + render.platformUpdateVersion : '当前已是最新版本。'));
    Y.$('updateNow').hidden = Y.$('updateNextStart').hidden = !render.preparedPlatformUpdate;
    Y.text('updateNow', '立即更新到 v' + render.preparedPlatformUpdateVersion);
    renderOrder(render);
    if (!render.accountSignedIn) showSignedOut();
  });

  Y.on('product-progress', function (message) {
    progress[message.productKey] = message;
    var node = Y.$('progress-' + message.productKey);
    if (node) showProgress(node, message);
  });

  var catalogBarBusy = false;
  Y.on('catalog-refresh-state', function (message) {
    var bar = Y.$('catalogBar');
    // An empty, non-busy state only clears the busy look; the last result message stays shown.
    if (!message.busy && !message.message) { if (catalogBarBusy) bar.hidden = true; catalogBarBusy = false; return; }
    catalogBarBusy = !message.message;
    bar.hidden = false;
    bar.textContent = message.message || '正在刷新软件列表…';
    bar.className = message.error ? 'bar error' : 'bar';
  });

  Y.on('settings-update-progress', function (message) {
    Y.$('settingsProgressBar').hidden = !message.visible;
    Y.text('settingsProgressLabel', message.label);
    Y.text('settingsProgressDetail', message.detail);
    Y.$('settingsProgress').value = message.percent || 0;
  });

  Y.on('notice', function (message) {
    Y.$('noticeBar').hidden = false;
    Y.text('noticeTitle', message.title);
    Y.text('noticeDetail', message.detail);
    var action = Y.$('noticeAction');
    action.hidden = !message.actionId;
    action.textContent = message.actionLabel || '处理';
    action.setAttribute('data-action', 'notice-action');
    action.setAttribute('data-payload', JSON.stringify({ actionId: message.actionId || '' }));
  });

  Y.on('settings-error', function (message) { Y.message('settingsError', message.message, !!message.error); });
  Y.on('open-account-settings', function () { Y.showView('account'); });

  var corelDraw = null;
  Y.on('coreldraw-targets', function (message) {
    corelDraw = message;
    Y.showView('products');
    Y.$('coreldrawPanel').hidden = false;
    Y.text('coreldrawTitle', '选择要安装 ' + message.productName + ' 的 CorelDRAW 版本');
    var box = Y.$('coreldrawTargets');
    box.textContent = '';
    (message.targets || []).forEach(function (target, index) {
      var radio = Y.el('input', { type: 'radio', name: 'coreldrawTarget', value: target.id });
      radio.checked = index === 0;
      box.appendChild(Y.el('label', {}, [radio, Y.el('span', { text: ' ' + target.displayName + ' ' + (target.detail || '') + (target.running ? '（正在运行）' : '') })]));
    });
  });
  Y.$('coreldrawInstall').addEventListener('click', function (event) {
    var chosen = document.querySelector('input[name="coreldrawTarget"]:checked');
    if (!corelDraw || !chosen) return;
    Y.$('coreldrawPanel').hidden = true;
    Y.act(event.target, 'install-coreldraw', { productKey: corelDraw.productKey, targetId: chosen.value, forceClose: Y.$('coreldrawForceClose').checked, repair: !!corelDraw.repair });
  });

  // ---- settings -------------------------------------------------------------------------------
  Y.$('themeSelect').addEventListener('change', function () { Y.post('set-theme', { value: Y.$('themeSelect').value }); });
  Y.$('autoStart').addEventListener('change', function () { Y.post('set-preference', { name: 'autoStart', enabled: Y.$('autoStart').checked }); });
  Y.$('productOrderSave').addEventListener('click', function (event) {
    var keys = Array.prototype.map.call(Y.$('productOrder').children, function (item) { return item.getAttribute('data-key'); });
    Y.act(event.target, 'set-product-order', { keys: keys });
  });

  // ---- account --------------------------------------------------------------------------------
  function showSignedOut() {
    Y.$('authPanel').hidden = false;
    Y.$('accountPanel').hidden = true;
    Y.state.account = null;
  }
  Y.$('authMode').addEventListener('change', function () { Y.$('registerFields').hidden = Y.$('authMode').value !== 'register'; });

  Y.on('account-auth-state', function (message) {
    Y.message('authState', message.message, !!message.error);
    if (message.success) Y.$('authPassword').value = Y.$('resetPassword').value = '';
  });

  Y.on('account-center', function (message) {
    if (!message.logged) { showSignedOut(); return; }
    Y.state.account = message;
    Y.$('authPanel').hidden = true;
    Y.$('accountPanel').hidden = false;
    Y.text('accountName', message.name);
    Y.text('accountIdentity', message.identity + (message.offline ? '（离线）' : ''));
    Y.$('accountIdentityCopy').setAttribute('data-payload', JSON.stringify({ value: message.identity || '' }));
    Y.message('accountMessage', message.message, !!message.error);
    Y.text('inviteCode', message.inviteCode || '');
    var box = Y.$('accountDetails');
    box.textContent = '';
    [['账号', message.account], ['权益', message.entitlement], ['授权', message.license], ['本机', message.device], ['余额', message.balance],
      ['会员', message.membership], ['打印额度', message.printQuota], ['限时活动', message.limitedCampaign], ['推荐', message.referral]].forEach(function (pair) {
      if (pair[1] == null) return;
      box.appendChild(Y.el('h3', { text: pair[0] }));
      box.appendChild(Y.details(pair[1]));
    });
    if (message.seats) showSeats(message.seats);
  });

  Y.on('account-notice', function (message) {
    Y.message('accountNotice', message.message, !!message.error);
    if (message.inviteCode) Y.text('inviteCode', message.inviteCode);
  });

  Y.on('partner-state', function (message) {
    var box = Y.$('partnerState');
    box.textContent = '';
    box.appendChild(Y.el('p', { text: message.notice || '', className: message.error ? 'error' : '' }));
    if (message.partner) box.appendChild(Y.details(message.partner));
  });
  Y.on('partner-contact', function (message) {
    var contact = message.contact || {};
    if (contact.contactType) Y.$('partnerContactType').value = contact.contactType;
    if (contact.number) Y.$('partnerNumber').value = contact.number;
    if (contact.label) Y.$('partnerLabel').value = contact.label;
  });

  function hexId() {
    var bytes = new Uint8Array(16);
    window.crypto.getRandomValues(bytes);
    return Array.prototype.map.call(bytes, function (b) { return ('0' + b.toString(16)).slice(-2); }).join('');
  }
  Y.hexId = hexId;

  Y.$('membershipBuy').addEventListener('click', function (event) {
    var period = Y.$('membershipPeriod').value;
    var credits = Y.$('membershipCredits').value;
    if (!window.confirm('确定用 ' + credits + ' 积分购买' + (period === 'year' ? '年度' : '月度') + '会员？')) return;
    Y.act(event.target, 'purchase-membership', { period: period, requestId: hexId(), expectedCredits: credits });
  });
  Y.on('membership-purchase', function (message) {
    Y.message('membershipResult', message.success ? '会员购买成功。' : message.message, !message.success);
  });

  function showSeats(seats) {
    Y.state.seats = seats;
    var box = Y.$('seatsList');
    box.textContent = '';
    box.appendChild(Y.details(seats));
    var devices = seats.devices || seats.items || [];
    devices.forEach(function (device) {
      var id = device.deviceId || device.id;
      if (id) box.appendChild(Y.el('div', { className: 'row' }, [Y.el('span', { text: (device.name || id) + ' ' }),
        Y.actionButton('解绑', 'product-seats', { seatAction: 'unbind', deviceId: id, requestId: hexId() })]));
    });
  }
  function seatRequest(button, seatAction, extra) {
    Y.act(button, 'product-seats', Object.assign({ seatAction: seatAction, requestId: hexId(), deviceId: '', expectedAmount: '' }, extra || {}));
  }
  Y.$('seatsRead').addEventListener('click', function (event) { seatRequest(event.target, 'read'); });
  Y.$('seatsBind').addEventListener('click', function (event) { seatRequest(event.target, 'bind'); });
  Y.$('seatsPurchase').addEventListener('click', function (event) {
    var amount = Y.$('seatsAmount').value;
    if (window.confirm('确定用 ' + amount + ' 积分购买一个永久名额？')) seatRequest(event.target, 'purchase', { expectedAmount: amount });
  });
  Y.on('product-seats', function (message) {
    Y.message('seatsResult', message.message, !!message.error);
    if (message.seats) showSeats(message.seats);
  });

  // ---- invite ---------------------------------------------------------------------------------
  var packageStates = { idle: '', preparing: '安装包准备中…', ready: '安装包已就绪', 'update-required': '安装包需要更新', current: '安装包已是最新',
    updating: '安装包更新中…', unsupported: '当前版本不支持邀请安装包', unavailable: '安装包暂不可用' };
  Y.on('invite-package-state', function (message) { Y.text('invitePackageState', packageStates[message.state] || message.state); });
  var inviteUpdateId = '';
  Y.on('invite-package-update-required', function (message) {
    inviteUpdateId = message.requestId;
    Y.showView('invite');
    Y.$('inviteUpdate').hidden = false;
    Y.text('inviteUpdateText', '邀请安装包需要更新（约 ' + Math.ceil((message.bytes || 0) / 1048576) + ' MB），是否更新？');
  });
  Y.$('inviteUpdateAccept').addEventListener('click', function (event) {
    Y.$('inviteUpdate').hidden = true;
    Y.act(event.target, 'update-invite-package', { requestId: inviteUpdateId });
  });
  Y.$('inviteUpdateCancel').addEventListener('click', function () {
    Y.$('inviteUpdate').hidden = true;
    Y.post('cancel-invite-package-update', { requestId: inviteUpdateId });
  });

  var historyOffset = 0, historyRequest = '';
  function loadHistory(button, offset) {
    historyRequest = hexId();
    if (!offset) Y.$('inviteHistory').textContent = '';
    Y.act(button, 'invite-history', { requestId: historyRequest, offset: offset });
  }
  Y.$('inviteHistoryLoad').addEventListener('click', function (event) { loadHistory(event.target, 0); });
  Y.$('inviteHistoryMore').addEventListener('click', function (event) { loadHistory(event.target, historyOffset); });
  Y.on('invite-history', function (message) {
    if (message.native || message.requestId !== historyRequest) return;
    var box = Y.$('inviteHistory');
    if (message.error) { box.appendChild(Y.el('p', { className: 'error', text: message.message })); return; }
    if (message.summary && historyOffset === 0) box.appendChild(Y.details(message.summary));
    (message.items || []).forEach(function (item) { box.appendChild(Y.details(item)); });
    historyOffset = message.nextOffset || 0;
    Y.$('inviteHistoryMore').hidden = !message.hasMore;
  });

  // ---- organizer ------------------------------------------------------------------------------
  Y.on('organizer-open', function () { Y.showView('organizer'); });
  Y.on('organizer-state', function (message) {
    var result = Y.state.organizer = message.result || {};
    Y.text('organizerVersion', message.version ? 'v' + message.version : '');
    Y.message('organizerMessage', result.ok === false ? (result.error || result.message || '整理服务暂不可用。') : '', result.ok === false);
    if (result.settings && result.settings.output) Y.$('organizerOutput').value = result.settings.output;
    var box = Y.$('organizerState');
    box.textContent = '';
    box.appendChild(Y.details(result));
  });
  Y.on('organizer-folder', function (message) { Y.$('organizerOutput').value = message.path || ''; });
  Y.on('organizer-contacts', function (message) {
    var box = Y.$('organizerContacts');
    box.textContent = '';
    box.appendChild(Y.el('h3', { text: '联系人' }));
    box.appendChild(Y.details(message.state));
  });
  Y.$('organizerSave').addEventListener('click', function (event) {
    var settings = Object.assign({}, (Y.state.organizer || {}).settings || {}, { output: Y.$('organizerOutput').value });
    Y.act(event.target, 'organizer-command', { operation: 'organizer-save', payload: settings });
  });

  // ---- feedback and about ---------------------------------------------------------------------
  var feedback = { productKey: 'dalvolor-platform', version: '' };
  Y.on('feedback-state', function (message) {
    feedback = { productKey: message.productKey, version: message.version };
    Y.showView('feedback');
    Y.text('feedbackProduct', message.productName + ' ' + message.version);
    Y.text('feedbackAccount', '账号：' + message.account);
    Y.$('feedbackDescription').value = message.description || '';
    Y.$('feedbackContact').value = message.contact || '';
    Y.$('feedbackDiagnostics').checked = !!message.includeDiagnostics;
    Y.$('feedbackSubmit').disabled = !message.signedIn;
    Y.message('feedbackMessage', message.message, !!message.error);
    var box = Y.$('feedbackAttachments');
    box.textContent = '';
    (message.attachments || []).forEach(function (item) {
      box.appendChild(Y.el('div', {}, [Y.el('img', { src: item.preview, alt: item.name, width: '64' }),
        Y.actionButton('移除', 'feedback-remove-image', { productKey: feedback.productKey, id: item.id, version: feedback.version })]));
    });
  });
  function feedbackFields() {
    return { productKey: feedback.productKey, version: feedback.version, description: Y.$('feedbackDescription').value,
      contact: Y.$('feedbackContact').value, includeDiagnostics: Y.$('feedbackDiagnostics').checked };
  }
  Y.$('feedbackSave').addEventListener('click', function (event) { Y.act(event.target, 'feedback-save', feedbackFields()); });
  Y.$('feedbackSubmit').addEventListener('click', function (event) { Y.act(event.target, 'feedback-submit', feedbackFields()); });
  Y.$('feedbackLogs').addEventListener('click', function (event) { Y.act(event.target, 'feedback-download-logs', { productKey: feedback.productKey, scope: '' }); });
  Y.$('feedbackLogsAll').addEventListener('click', function (event) { Y.act(event.target, 'feedback-download-logs', { productKey: feedback.productKey, scope: 'all' }); });
  Y.$('feedbackImage').addEventListener('change', function () {
    var file = Y.$('feedbackImage').files[0];
    if (!file) return;
    var reader = new FileReader();
    reader.onload = function () {
      Y.post('feedback-add-image', { productKey: feedback.productKey, name: file.name, dataUrl: reader.result, version: feedback.version });
      Y.$('feedbackImage').value = '';
    };
    reader.readAsDataURL(file);
  });

  Y.on('open-about', function (message) {
    Y.showView('about');
    Y.text('aboutName', message.productName);
    Y.text('aboutVersion', message.version);
  });

  Y.showView('products');
})();
