function show(p) {
  p = Math.max(1, parseInt(p, 10) || 1);
  $('#pg').val(p);
  $('#pdf').replaceWith('<iframe id="pdf" src="/api/f/' + encodeURIComponent(file) + '#page=' + p + '"></iframe>');
  api('savePageLocal', { licencia: file, page: p }, $.noop);
}
function marks() {
  api('getAllMarcador', { licencia: file }, function (r) {
    $('#marks').html($.map(r.rs || [], function (m) {
      return '<li><a class="go" data-p="' + m.page + '">p. ' + m.page + ': ' + esc(m.texto) + '</a> <a class="del" data-id="' + m.id + '" uk-icon="close"></a></li>';
    }).join('') || esc(r.reason));
  });
}
function res(h) { $('#res').html('<h4>' + esc($('#word').val()) + '</h4>' + h); }
$(function () {
  api('getLastPage', { licencia: file }, function (r) { show(r.page); });
  marks();
  $('#pg').change(function () { show(this.value); });
  $('#mark').click(function () {
    var p = $('#pg').val();
    api('saveMarcador', { licencia: file, page: p, texto: $('#note').val() || 'Page ' + p, etiqueta: 'page' }, marks);
    $('#note').val('');
  });
  $('#marks').on('click', '.go', function () { show($(this).data('p')); });
  $('#marks').on('click', '.del', function () { api('removeMarcador', { id: $(this).data('id') }, marks); });
  $('#def').click(function () {
    api('gdefnition', { word: $('#word').val() }, function (r) {
      var d = [];
      (function walk(o) {
        $.each(o, function (k, v) { if (k == 'definitions') d = d.concat(v); else if (v && typeof v == 'object') walk(v); });
      })(r);
      res(d.length ? '<ol><li>' + $.map(d, esc).join('</li><li>') + '</li></ol>' : '<p>No definition found.</p>');
    });
  });
  $('.tr').click(function () {
    api('translate', { lang: $(this).data('l'), text: $('#word').val() }, function (r) {
      res('<p>' + ($.isArray(r) && r[0].translations ? esc(r[0].translations[0].text) : 'No translation: ' + esc(r.reason || r.error)) + '</p>');
    });
  });
});
