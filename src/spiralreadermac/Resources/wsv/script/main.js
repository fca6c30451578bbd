var shelf = [], cat = [], lib = 0, page = 1, LIM = 5;
function row(img, b, btns) {
  return '<div class="bk"><img src="' + img + '"><div><b>' + esc(b.titulo) + '</b><div class="uk-text-meta">' + esc(b.autor) + '</div>' + btns + '</div></div>';
}
function btn(c, t, i) { return '<button class="uk-button uk-button-small uk-button-default ' + c + '" data-i="' + esc(i) + '">' + t + '</button>'; }
function load() {
  api('listLicencia', {}, function (r) {
    var mine = {}, h = '';
    $.each($.isArray(r) ? r : [], function (i, b) {
      mine[b.licencia] = 1;
      // The reader here opens PDFs only: no EPUB, and no audiobook (the one without text).
      h += row('/api/lp/' + b.licencia, b, (b.epub != 1 && b.textenabled == 1 ? btn('read', 'Read', b.licencia) : '') + btn('back', 'Give back', b.licencia));
    });
    $('#local').html(h || '<p>No books here yet.</p>');
    api('getremoteitems', { shelf: 1, prestamo: '', perpetuidad: '', vigente: 1, descargada: '' }, function (r) {
      shelf = r.rs || [];
      $('#shelf').html($.map(shelf, function (b, i) {
        return row('/api/rp/' + b.itemkey, b, mine[b.licencia] ? '<span class="uk-label">On this Mac</span>' : btn('dl', 'Download', i));
      }).join('') || esc(r.reason || 'Empty.'));
    });
  });
}
function books() {
  api('getBooksBiblioteca', { idcliente: lib, bibliosearch: $('#q').val(), page: page, limit: LIM }, function (r) {
    cat = r.rs || [];
    $('#cat').html($.map(cat, function (b, i) { return row('/api/rp/' + b.itemkey, b, btn('borrow', 'Borrow 7 days', i)); }).join('') || esc(r.reason || 'No books found.'));
    $('#pn').text(page + ' / ' + Math.max(1, Math.ceil(r.totalrs / LIM)));
    $('#prev').prop('disabled', page < 2);
    $('#next').prop('disabled', page * LIM >= r.totalrs);
    $('#find, #pages').prop('hidden', false);
  });
}
$(function () {
  api('usrdata', {}, function (r) { $('#name').text(r.nombre || r.username); });
  load();
  api('getBiblioteca', {}, function (r) {
    $('#libs').html($.map(r.rs || [], function (l) {
      return '<a class="lib uk-display-block" data-i="' + esc(l.idcliente) + '"><img src="/api/rl/' + encodeURIComponent(l.logo) + '"> ' + esc(l.nombre) + '</a>';
    }).join('') || esc(r.reason || 'No libraries.'));
  });
  $('#out').click(function () { api('removelocal', {}, function () { go('welcome'); }); });
  $('#find').submit(function (e) { e.preventDefault(); page = 1; books(); });
  $('#prev').click(function () { page--; books(); });
  $('#next').click(function () { page++; books(); });
  $(document).on('click', '.lib, .read, .back, .dl, .borrow', function () {
    var t = $(this), i = t.data('i');
    if (t.is('.lib')) { lib = i; page = 1; books(); }
    if (t.is('.read')) go('reader', i);
    if (t.is('.back')) UIkit.modal.confirm('Give this book back?').then(function () { api('removeItem', { licencia: i }, load); }, $.noop);
    if (t.is('.dl')) {
      t.prop('disabled', true).text('Downloading...');
      api('getLicencia', shelf[i], function (r) { if (!r.success) say('Download failed: ' + r.reason); load(); });
    }
    if (t.is('.borrow')) api('getOffline', { idcliente: lib, ndias: 7, idlibro: cat[i].idlibro }, function (r) {
      say(r.success ? 'Borrowed: now on your shelf.' : 'Not borrowed: ' + r.reason);
      load();
    });
  });
});
