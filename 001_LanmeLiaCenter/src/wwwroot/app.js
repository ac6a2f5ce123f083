// FeedbackHost dialogs: focus the button marked data-autofocus when one opens, and let Escape
// press the button marked data-cancel.
(function () {
    var seen = null;
    new MutationObserver(function () {
        var el = document.querySelector("[data-autofocus]");
        if (el && el !== seen) { seen = el; el.focus(); }
        if (!el) seen = null;
    }).observe(document.documentElement, { childList: true, subtree: true });
    document.addEventListener("keydown", function (e) {
        if (e.key !== "Escape") return;
        var c = document.querySelector("[data-cancel]");
        if (c) { e.preventDefault(); c.click(); }
    });
})();
