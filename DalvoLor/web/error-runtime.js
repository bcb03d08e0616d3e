// Shows script errors in the page's error bar and lists the system components the platform can
// install (each button posts open-prerequisite-help with its id).
(function () {
  'use strict';
  var Y = window.ygy = window.ygy || {};
  Y.showError = function (error) {
    var bar = document.getElementById('errorBar');
    bar.textContent = '界面出错：' + (error && error.message ? error.message : String(error));
    bar.hidden = false;
  };
  window.addEventListener('error', function (event) { Y.showError(event.error || event.message); });
  window.addEventListener('unhandledrejection', function (event) { Y.showError(event.reason); });

  var components = [
    ['webview2-evergreen', 'Microsoft Edge WebView2 运行环境'],
    ['dotnet-framework-4.8', 'Microsoft .NET Framework 4.8'],
    ['dotnet-desktop-8-x64', 'Microsoft .NET 8 桌面运行环境'],
    ['dotnet-desktop-10-x64', 'Microsoft .NET 10 桌面运行环境'],
    ['dotnet-aspnetcore-8-x64', 'Microsoft ASP.NET Core 8 运行环境']
  ];
  var list = document.getElementById('prerequisites');
  components.forEach(function (item) {
    var row = document.createElement('div');
    row.className = 'row';
    var name = document.createElement('span');
    name.textContent = item[1];
    var button = document.createElement('button');
    button.type = 'button';
    button.textContent = '安装或修复';
    button.setAttribute('data-action', 'open-prerequisite-help');
    button.setAttribute('data-payload', JSON.stringify({ prerequisiteId: item[0] }));
    row.appendChild(name);
    row.appendChild(button);
    list.appendChild(row);
  });
})();
