// Draws a payment link as a QR code on a canvas: ygy.qrCanvas(text, scale). The encoder is the
// qrcode-generator package (package.json); the build places it before this script.
(function () {
  'use strict';
  window.ygy.qrCanvas = function (text, scale) {
    var qr = qrcode(0, 'M');
    qr.addData(text);
    qr.make();
    var size = qr.getModuleCount(), unit = scale || 4, quiet = 4;
    var canvas = document.createElement('canvas');
    canvas.width = canvas.height = (size + quiet * 2) * unit;
    var context = canvas.getContext('2d');
    context.fillStyle = '#fff';
    context.fillRect(0, 0, canvas.width, canvas.height);
    context.fillStyle = '#000';
    for (var r = 0; r < size; r++)
      for (var c = 0; c < size; c++)
        if (qr.isDark(r, c)) context.fillRect((c + quiet) * unit, (r + quiet) * unit, unit, unit);
    return canvas;
  };
})();
