// Buttons that post an action stay disabled and marked "pending" until the host reports the action
// finished. A button declares its action in data-action, fixed fields in data-payload (JSON),
// fields read from inputs in data-fields ("field:inputId,…") and an optional data-confirm question.
(function () {
  'use strict';
  var Y = window.ygy;
  Y.act = function (button, action, data) {
    button.disabled = true;
    button.classList.add('pending');
    Y.request(action, data, function () {
      button.disabled = false;
      button.classList.remove('pending');
    });
  };
  function fieldValue(input) {
    return input.type === 'checkbox' ? input.checked : input.value;
  }
  document.addEventListener('click', function (event) {
    var button = event.target.closest('button[data-action]');
    if (!button || button.disabled) return;
    var question = button.getAttribute('data-confirm');
    if (question && !window.confirm(question)) return;
    var data = JSON.parse(button.getAttribute('data-payload') || '{}');
    (button.getAttribute('data-fields') || '').split(',').filter(Boolean).forEach(function (pair) {
      var parts = pair.split(':');
      data[parts[0]] = fieldValue(Y.$(parts[1]));
    });
    Y.act(button, button.getAttribute('data-action'), data);
  });
})();
