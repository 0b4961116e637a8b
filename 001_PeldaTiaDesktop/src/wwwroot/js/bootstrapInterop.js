// Bootstrap modals shown and hidden from C# by selector (Manage page and shared modals).
window.bootstrapInterop = {
    showModal: function (selector) {
        bootstrap.Modal.getOrCreateInstance(document.querySelector(selector)).show();
    },
    hideModal: function (selector) {
        var element = document.querySelector(selector);
        if (element) {
            bootstrap.Modal.getOrCreateInstance(element).hide();
        }
    }
};

// Manage page: writes the invitation e-mail preview into its iframe.
window.iframePreview = {
    writeHtml: function (iframe, html) {
        var doc = iframe.contentDocument;
        doc.open();
        doc.write(html);
        doc.close();
    }
};
