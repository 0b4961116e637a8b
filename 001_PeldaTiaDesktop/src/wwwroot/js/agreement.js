// Agreement page: how far the agreement text is scrolled, and its progress bar.

// { bottom, percent } of the scrollable element with this id; text too short to scroll counts as read.
window.agreementScrollInfo = function (id) {
    var el = document.getElementById(id);
    if (!el) {
        return { bottom: false, percent: 0 };
    }
    var scrollable = el.scrollHeight - el.clientHeight;
    if (scrollable <= 1) {
        return { bottom: true, percent: 100 };
    }
    var percent = Math.min(100, Math.max(0, el.scrollTop / scrollable * 100));
    return { bottom: el.scrollTop >= scrollable - 1, percent: percent };
};

window.updateProgressBar = function (id, percent) {
    var bar = document.getElementById(id);
    if (bar) {
        bar.style.width = percent + '%';
    }
};
