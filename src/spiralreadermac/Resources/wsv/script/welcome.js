$(function () {
  $('#login').submit(function (e) {
    e.preventDefault();
    api('login', { u: $('#u').val(), p: $('#p').val(), s: $('#s').prop('checked') ? 1 : 0 }, function (r) {
      if (r.success) go('main');
      else $('#msg').text(r.reason || 'Sign-in failed').prop('hidden', false);
    });
  });
});
