// Shared by the views. API calls go one at a time: the program's local database takes one request at once.
var queue = $.when();
function api(a, p, done) {
  var call = function () {
    return $.getJSON('/api/data', $.extend({ a: a }, p)).then(done, function (x) { done({ success: false, reason: 'error ' + x.status }); });
  };
  queue = queue.then(call, call);
}
function go(v, f) { location.href = '/view/?v=' + v + '.html&s=' + v + '.js' + (f ? '&f=' + encodeURIComponent(f) : ''); }
function esc(t) { return $('<i>').text(t == null ? '' : t).html(); }
function say(t) { UIkit.notification(esc(t), { pos: 'bottom-center' }); }
$(function () { $('button:not(.uk-button)').addClass('uk-button uk-button-small uk-button-default'); });
