// Font window page. The host defines post(action, data) before this script and posts font-ready
// after it. Font operations go out as font-command {id, method, params} and come back as
// font-result {id, ok, result | error}.
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var nextId = 1, waiting = {}, nextPreferences = 1;
  var fonts = [], categories = [], accountId = '';
  var loaded = window.ygyFontPreferences || { status: 'unavailable' };
  var prefs = Object.assign({ previewText: '', previewSize: 28, syncEnabled: false, topmost: false, globalHotkey: false, hotkey: 'Alt+T' }, loaded.preferences || {});
  var sync = { message: '', busy: false, conflict: false };

  function status(text, error) {
    $('fontStatus').textContent = text || '';
    $('fontStatus').className = error ? 'error' : 'muted';
  }
  function details(value) {
    var box = document.createElement('pre');
    box.textContent = typeof value === 'string' ? value : JSON.stringify(value, null, 2);
    return box;
  }
  function command(method, params, done) {
    var id = 'f' + (nextId++);
    waiting[id] = done || function () {};
    post('font-command', { id: id, method: method, params: params || {} });
  }
  function failed(reply) {
    if (reply.ok) return false;
    status((reply.error && reply.error.message) || '字体操作未完成。', true);
    return true;
  }

  // ---- preferences -------------------------------------------------------------------------
  function settingsFields() {
    return { previewText: prefs.previewText, previewSize: prefs.previewSize, syncEnabled: prefs.syncEnabled, topmost: prefs.topmost,
      globalHotkey: prefs.globalHotkey, hotkey: prefs.hotkey, message: sync.message, busy: sync.busy, conflict: sync.conflict };
  }
  // Saves the preferences and reports the sync state; the host answers font-preferences-saved or
  // font-preferences-error.
  function sendSettings(nativeSettingsRequestId) {
    post('font-settings-state', Object.assign(settingsFields(), { preferencesRequestId: nextPreferences++,
      preferencesReadable: loaded.status !== 'unavailable', nativeSettingsRequestId: nativeSettingsRequestId || '' }));
  }
  function showPreferences() {
    $('fontPreviewText').value = prefs.previewText;
    $('fontPreviewSize').value = prefs.previewSize;
    $('fontTopmost').checked = !!prefs.topmost;
  }
  $('fontPreviewText').addEventListener('change', function () { prefs.previewText = $('fontPreviewText').value; sendSettings(); });
  $('fontPreviewSize').addEventListener('change', function () {
    var size = parseInt($('fontPreviewSize').value, 10);
    prefs.previewSize = size >= 8 && size <= 200 ? size : 28;
    showPreferences();
    sendSettings();
  });
  $('fontTopmost').addEventListener('change', function () { post('font-window-topmost', { enabled: $('fontTopmost').checked }); });
  $('fontSettings').addEventListener('click', function () { post('font-settings-open', settingsFields()); });
  $('fontAbout').addEventListener('click', function () { post('font-shared-module', { kind: 'about' }); });
  $('fontFeedback').addEventListener('click', function () { post('font-shared-module', { kind: 'feedback' }); });
  $('fontClose').addEventListener('click', function () { post('font-workspace-close'); });

  // ---- list, categories ----------------------------------------------------------------------
  function showList(result) {
    fonts = (result && result.fonts) || [];
    if (result && result.categories) categories = result.categories;
    render();
  }
  function categoriesOf(font) { return font.categoryIds || font.categories || []; }
  function render() {
    var select = $('fontCategory'), current = select.value;
    while (select.options.length > 2) select.remove(2);
    categories.forEach(function (category) { select.add(new Option(category.name, category.id)); });
    select.value = current;
    if (select.selectedIndex < 0) select.value = '';
    var filter = $('fontSearch').value.toLowerCase(), list = $('fontList');
    list.textContent = '';
    fonts.filter(function (font) {
      var name = (font.name || '') + ' ' + (font.family || '');
      return name.toLowerCase().indexOf(filter) >= 0 && (!select.value || (select.value === '*favorites' ? font.favorite : categoriesOf(font).indexOf(select.value) >= 0));
    }).forEach(function (font) { list.appendChild(fontRow(font)); });
  }
  function fontRow(font) {
    var row = document.createElement('li');
    var name = document.createElement('button');
    name.type = 'button';
    name.className = 'name';
    name.textContent = font.name || font.family || font.id;
    name.title = '应用到选中文字';
    name.style.fontFamily = JSON.stringify(font.family || font.name || '');
    name.addEventListener('click', function () {
      command('fonts.apply', { fontId: font.id }, function (reply) { if (!failed(reply)) status('已应用：' + name.textContent); });
    });
    var favorite = document.createElement('button');
    favorite.type = 'button';
    favorite.textContent = font.favorite ? '★' : '☆';
    favorite.className = 'favorite';
    favorite.addEventListener('click', function () {
      command('fonts.favorite', { fontId: font.id, favorite: !font.favorite }, function (reply) { if (!failed(reply)) { font.favorite = !font.favorite; render(); } });
    });
    var preview = document.createElement('button');
    preview.type = 'button';
    preview.textContent = '预览';
    preview.addEventListener('click', function () {
      command('fonts.preview', { fontId: font.id, text: prefs.previewText, size: prefs.previewSize }, function (reply) {
        if (failed(reply)) return;
        var box = $('fontDetail'), image = reply.result && (reply.result.image || reply.result.dataUrl);
        box.textContent = '';
        if (image) { var img = document.createElement('img'); img.src = image; img.alt = name.textContent; box.appendChild(img); }
        else box.appendChild(details(reply.result));
      });
    });
    // Choosing a category adds the font to it, or takes it out when it is already there (✓).
    var assigned = categoriesOf(font), assign = document.createElement('select');
    assign.add(new Option('分类…', ''));
    categories.forEach(function (category) { assign.add(new Option((assigned.indexOf(category.id) >= 0 ? '✓ ' : '') + category.name, category.id)); });
    assign.addEventListener('change', function () {
      var id = assign.value;
      if (!id) return;
      var ids = assigned.indexOf(id) >= 0 ? assigned.filter(function (other) { return other !== id; }) : assigned.concat([id]);
      command('categories.assign', { fontId: font.id, categoryIds: ids }, afterCategories);
    });
    [name, favorite, preview, assign].forEach(function (node) { row.appendChild(node); });
    return row;
  }
  function loadFonts() {
    status('正在读取字体…');
    command('fonts.list', {}, function (reply) { if (!failed(reply)) { status(''); showList(reply.result); } });
    command('categories.list', {}, function (reply) { if (!failed(reply)) { categories = (reply.result && reply.result.categories) || []; render(); } });
  }
  function afterCategories(reply) {
    if (failed(reply)) return;
    loadFonts();
    if (prefs.syncEnabled) syncNow('');
  }
  function afterImport(reply) {
    if (failed(reply)) return;
    if (!(reply.result && reply.result.canceled)) loadFonts();
  }
  $('fontSearch').addEventListener('input', render);
  $('fontCategory').addEventListener('change', render);
  $('fontRefresh').addEventListener('click', loadFonts);
  $('fontImport').addEventListener('click', function () { command('fonts.import', {}, afterImport); });
  $('fontImportFolder').addEventListener('click', function () { command('fonts.importFolder', {}, afterImport); });
  function chosenCategory() {
    var id = $('fontCategory').value;
    if (!id || id === '*favorites') status('请先在上方选择一个分类。', true);
    return id && id !== '*favorites' ? id : '';
  }
  function categoryName() {
    var name = $('fontCategoryName').value.trim();
    if (!name) status('请输入分类名称。', true);
    return name;
  }
  $('fontCategoryCreate').addEventListener('click', function () {
    var name = categoryName();
    if (name) command('categories.create', { name: name }, afterCategories);
  });
  $('fontCategoryRename').addEventListener('click', function () {
    var id = chosenCategory(), name = id && categoryName();
    if (name) command('categories.rename', { categoryId: id, name: name }, afterCategories);
  });
  $('fontCategoryDelete').addEventListener('click', function () {
    var id = chosenCategory();
    if (id && window.confirm('删除当前分类？字体本身不会删除。')) command('categories.delete', { categoryId: id }, afterCategories);
  });
  function readSelection() {
    command('fonts.selection', {}, function (reply) {
      if (failed(reply)) return;
      var result = reply.result || {};
      status(result.fontName ? '选中文字的字体：' + result.fontName : result.reason || (result.status === 'disabled' ? '请在 CorelDRAW 中选中文字。' : ''));
    });
  }
  $('fontSelection').addEventListener('click', readSelection);
  $('fontHosts').addEventListener('click', function () {
    command('hosts.list', {}, function (reply) {
      if (failed(reply)) return;
      $('fontDetail').textContent = '';
      $('fontDetail').appendChild(details(reply.result));
    });
  });

  // ---- cloud sync and backups ----------------------------------------------------------------
  function syncNow(nativeSettingsRequestId) {
    sync = { message: '正在同步…', busy: true, conflict: false };
    sendSettings(nativeSettingsRequestId);
    command('cloud.sync', {}, function (reply) {
      var error = reply.ok ? null : reply.error || {};
      sync = { message: error ? error.message || '同步未完成。' : '已同步', busy: false, conflict: !!error && error.code === 'SYNC_CONFLICT' };
      if (!error) accountId = (reply.result && reply.result.result && reply.result.result.accountId) || accountId;
      sendSettings(nativeSettingsRequestId);
    });
  }
  $('fontSync').addEventListener('click', function () { syncNow(''); });

  function backupState(rows, message, busy) {
    post('font-backup-state', { backups: rows, message: message, busy: busy, ready: !busy });
  }
  function listBackups(message) {
    backupState(null, '正在读取云端备份…', true);
    command('backups.manage', { action: 'list' }, function (reply) {
      if (!reply.ok) { backupState(null, (reply.error && reply.error.message) || '云端备份暂不可用。', false); return; }
      var backup = reply.result.backup || {};
      accountId = reply.result.accountId;
      backupState(backup.items || backup.backups || [], message || '', false);
    });
  }
  function manageBackup(params, done) {
    backupState(null, '正在处理云端备份…', true);
    command('backups.manage', Object.assign(params, { expectedAccountId: accountId }), function (reply) {
      if (!reply.ok) { backupState(null, (reply.error && reply.error.message) || '备份未完成。', false); return; }
      listBackups(done);
    });
  }

  // ---- host messages -------------------------------------------------------------------------
  window.chrome.webview.addEventListener('message', function (event) {
    var message = event.data || {};
    switch (message.type) {
      case 'font-result':
        var done = waiting[message.id];
        delete waiting[message.id];
        if (done) done(message);
        break;
      case 'font-host-state':
        $('fontSelection').title = message.hostKind ? '目标软件：' + message.hostKind : '';
        break;
      case 'font-cached-list':
        if (!fonts.length) showList(message.result);
        break;
      case 'font-open':
        loadFonts();
        readSelection();
        break;
      case 'font-hide':
        status('');
        break;
      case 'font-window-state':
        if (prefs.topmost === !!message.enabled) break;
        prefs.topmost = !!message.enabled;
        showPreferences();
        sendSettings();
        break;
      case 'font-settings-changed':
        ['previewText', 'previewSize', 'syncEnabled', 'globalHotkey', 'hotkey'].forEach(function (key) { if (key in message) prefs[key] = message[key]; });
        showPreferences();
        sendSettings(message.nativeSettingsRequestId);
        break;
      case 'font-sync-request':
        syncNow(message.nativeSettingsRequestId);
        break;
      case 'font-backup-request':
        if (message.action === 'list') listBackups('');
        else if (message.action === 'create') manageBackup({ action: 'create', name: message.name, preview: { text: prefs.previewText, size: prefs.previewSize } }, '已备份至云端。');
        else if (message.action === 'download') manageBackup({ action: 'download', id: message.id, revision: message.revision }, '已下载备份，新增分类已合并到本机。');
        break;
      case 'font-preferences-saved':
        break;
      case 'font-preferences-reverted':
        prefs = Object.assign(prefs, message.preferences || {});
        showPreferences();
        break;
      case 'font-preferences-error':
        status(message.message, true);
        break;
    }
  });

  showPreferences();
  if (loaded.status === 'unavailable') status('字体偏好暂不可读取，设置不会保存。', true);
  if (prefs.topmost) post('font-window-topmost', { enabled: true });
})();
