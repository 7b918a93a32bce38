// Injected into every document. On the site's pages, each "family | style | path" line of the
// program's font catalog becomes a font in document.fonts.
(function () {
  if (location.origin !== "__SITE__") return;
  fetch("__CATALOG__", { cache: "no-store" }).then(function (response) { return response.ok ? response.text() : ""; }).then(function (text) {
    text.split(/\r?\n/).forEach(function (line) {
      var row = line.split(" | "), style = (row[1] || "").toLowerCase();
      if (row.length !== 3) return;
      var source = new URL("/static/photocraft/" + row[2], "__SITE__").href;
      document.fonts.add(new FontFace(row[0], "url(\"" + source + "\")", { style: /italic|oblique/.test(style) ? "italic" : "normal", weight: /bold/.test(style) ? "bold" : "normal" }));
    });
  });
})();
