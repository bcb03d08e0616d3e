// Page lifetime: tells the host the page is ready and painted, reports user activity, follows the
// background flag, and answers whether the page may be released while in the background.
(function () {
  'use strict';
  var Y = window.ygy;
  var background = false, activityReported = false, painted = false;

  // The host releases the page only when nothing is in flight: no pending request, no open
  // payment code, no product progress shown and no unsaved feedback text.
  window.ygyWorkspaceCanRelease = function () {
    return background && Y.pendingCount() === 0 && !Y.state.paymentOpen &&
      !document.querySelector('.progress progress') && Y.$('feedbackDescription').value === '';
  };

  Y.on('workspace-visibility', function (message) {
    background = !!message.background;
    if (!background) activityReported = false;
  });

  function activity() {
    if (activityReported || background) return;
    activityReported = true;
    Y.post('user-activity');
  }
  document.addEventListener('pointerdown', activity, true);
  document.addEventListener('keydown', activity, true);

  // Sent once, after the first render has been laid out and drawn; a hidden page draws no frames,
  // so a timer sends it too.
  function paintedOnce() {
    if (painted) return;
    painted = true;
    Y.post('workspace-painted');
  }
  Y.on('render', function () {
    requestAnimationFrame(function () { setTimeout(paintedOnce, 0); });
    setTimeout(paintedOnce, 1000);
  });

  Y.post('ready');
})();
