// PDF viewer of ResourceViewer: the functions its C# calls through IJSRuntime, on pdf.js (npm pdfjs-dist, copied by
// the desktop build into this library's wwwroot/lib/pdfjs-dist/dist). Pages render into #viewerContainer/#viewer;
// the component hears back through OnPageInfoChanged(page, total) and OnOutlineLoaded(hasOutline). Also
// beldatixChat, the panel of the viewer's ChatBubble.
(function () {
    const lib = new URL('_content/PeldaTia.UI.Shared/lib/pdfjs-dist/dist/', document.baseURI).href;
    let libs = null;
    let blazorRef = null;
    let viewer = null;
    let eventBus = null;
    let linkService = null;
    let pdfDoc = null;
    let tool = 'hand';
    let query = '';

    function loadLibs() {
        return libs ??= (async function () {
            const pdfjsLib = await import(lib + 'build/pdf.min.mjs');
            globalThis.pdfjsLib = pdfjsLib;
            pdfjsLib.GlobalWorkerOptions.workerSrc = lib + 'build/pdf.worker.min.mjs';
            return { pdfjsLib, viewerLib: await import(lib + 'web/pdf_viewer.mjs') };
        })();
    }

    function invoke(method, ...args) {
        if (blazorRef) {
            blazorRef.invokeMethodAsync(method, ...args).catch(function () { /* the component is gone */ });
        }
    }

    function notifyPage() {
        if (viewer && pdfDoc) {
            invoke('OnPageInfoChanged', viewer.currentPageNumber, pdfDoc.numPages);
        }
    }

    // The component builds a new #viewerContainer when it is rendered again, so the viewer follows it.
    function ensureViewer(viewerLib) {
        const container = document.getElementById('viewerContainer');
        if (viewer && viewer.container === container) {
            return;
        }
        eventBus = new viewerLib.EventBus();
        linkService = new viewerLib.PDFLinkService({ eventBus });
        const findController = new viewerLib.PDFFindController({ eventBus, linkService });
        viewer = new viewerLib.PDFViewer({ container, viewer: document.getElementById('viewer'), eventBus, linkService, findController });
        linkService.setViewer(viewer);
        eventBus.on('pagechanging', notifyPage);
        eventBus.on('pagechanging', function (e) { clearCallouts(); showCallouts(e.pageNumber); });
        eventBus.on('pagerendered', function (e) {
            if (e.pageNumber === viewer.currentPageNumber) {
                showCallouts(e.pageNumber);
            }
        });
    }

    function clearCallouts() {
        document.querySelectorAll('#viewer .figure-callout').forEach(function (c) { c.remove(); });
    }

    // The transform in effect where the page first paints an image XObject (the unit square in PDF space), or null.
    async function imageTransform(pdfPage) {
        const { OPS, Util } = globalThis.pdfjsLib;
        const { fnArray, argsArray } = await pdfPage.getOperatorList();
        const saved = [];
        let m = [1, 0, 0, 1, 0, 0];
        for (let i = 0; i < fnArray.length; i++) {
            if (fnArray[i] === OPS.save) {
                saved.push(m);
            } else if (fnArray[i] === OPS.restore) {
                m = saved.pop() ?? m;
            } else if (fnArray[i] === OPS.transform) {
                m = Util.transform(m, argsArray[i]);
            } else if (fnArray[i] === OPS.paintImageXObject) {
                return m;
            }
        }
        return null;
    }

    // Figure callouts of the current page (FigureAnnotationsByLocation, fetched by the EngagementBridge of the
    // ChatBubble's chat): a marker with its label at its fractional place on the figure's image (the first image the
    // page draws; none, no markers), the explanation on hover/click. They are asked for by the page's number in the
    // whole document: its label where the PDF labels its pages (a member's excerpt), else its place in the PDF.
    async function showCallouts(pageNumber) {
        const resourceId = parseInt(new URLSearchParams(location.search).get('id'), 10);
        const labels = await pdfDoc?.getPageLabels();
        const documentPage = parseInt(labels?.[pageNumber - 1], 10) || pageNumber;
        const json = await window.chatRenderer?.engagement?.figureAnnotations(resourceId, documentPage);
        const pageView = viewer?.getPageView(pageNumber - 1);
        const m = json && pageView?.pdfPage ? await imageTransform(pageView.pdfPage) : null;
        if (!m || viewer.currentPageNumber !== pageNumber) {
            return;
        }
        clearCallouts();
        for (const c of JSON.parse(json).callouts) {
            // Image row 0 is its top, at y = 1 of the unit square.
            const x = c.x_pct, y = 1 - c.y_pct;
            const [left, top] = pageView.viewport.convertToViewportPoint(m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);
            const marker = document.createElement('button');
            marker.type = 'button';
            marker.className = 'figure-callout badge rounded-pill text-bg-danger';
            marker.style.left = left / pageView.viewport.width * 100 + '%';
            marker.style.top = top / pageView.viewport.height * 100 + '%';
            marker.textContent = c.label;
            marker.appendChild(document.createElement('span')).textContent = c.explanation;
            marker.addEventListener('click', function () { marker.classList.toggle('open'); });
            pageView.div.appendChild(marker);
        }
    }

    function find(type, findPrevious) {
        eventBus.dispatch('find', {
            source: null, type, query, caseSensitive: false, entireWord: false,
            highlightAll: true, findPrevious: !!findPrevious, matchDiacritics: false
        });
    }

    // params as the component builds them: "page=3&search=some%20words&phrase=true".
    function apply(params) {
        if (!viewer || !pdfDoc) {
            return;
        }
        const p = new URLSearchParams(params || '');
        const page = parseInt(p.get('page'), 10);
        if (page >= 1 && page <= pdfDoc.numPages) {
            viewer.currentPageNumber = page;
        }
        if (p.get('search')) {
            query = p.get('search');
            find('');
        }
        notifyPage();
    }

    function refit() {
        if (viewer && pdfDoc && isNaN(parseFloat(viewer.currentScaleValue))) {
            viewer.currentScaleValue = viewer.currentScaleValue;
        }
    }
    window.addEventListener('resize', refit);
    document.addEventListener('fullscreenchange', refit);

    // Hand tool: dragging the page scrolls the container instead of selecting text.
    document.addEventListener('mousedown', function (e) {
        const container = e.target.closest && e.target.closest('#viewerContainer');
        if (tool !== 'hand' || !container || e.button !== 0) {
            return;
        }
        e.preventDefault();
        const start = { x: e.clientX, y: e.clientY, left: container.scrollLeft, top: container.scrollTop };
        container.style.cursor = 'grabbing';
        function move(m) {
            container.scrollLeft = start.left - (m.clientX - start.x);
            container.scrollTop = start.top - (m.clientY - start.y);
        }
        function up() {
            container.style.cursor = 'grab';
            document.removeEventListener('mousemove', move);
            document.removeEventListener('mouseup', up);
        }
        document.addEventListener('mousemove', move);
        document.addEventListener('mouseup', up);
    });

    window.setBlazorRef = function (ref) {
        blazorRef = ref;
    };

    window.setTool = function (name) {
        tool = name === 'text' ? 'text' : 'hand';
        const container = document.getElementById('viewerContainer');
        if (container) {
            container.style.cursor = tool === 'hand' ? 'grab' : 'text';
        }
    };

    window.renderPdf = async function (bytes, params) {
        const { pdfjsLib, viewerLib } = await loadLibs();
        ensureViewer(viewerLib);
        const previous = pdfDoc;
        pdfDoc = await pdfjsLib.getDocument({ data: bytes, standardFontDataUrl: lib + 'standard_fonts/' }).promise;
        const pagesInit = new Promise(function (resolve) { eventBus.on('pagesinit', resolve, { once: true }); });
        viewer.setDocument(pdfDoc);
        linkService.setDocument(pdfDoc, null);
        previous?.destroy();
        await pagesInit;
        viewer.currentScaleValue = document.getElementById('zoomSelect')?.value || 'page-width';
        document.getElementById('tocSidebar')?.replaceChildren();
        window.setTool(tool);
        apply(params);
        const outline = await pdfDoc.getOutline();
        invoke('OnOutlineLoaded', !!(outline && outline.length));
    };

    window.jumpToPageAndSearch = apply;

    window.zoomIn = function () { viewer?.increaseScale(); };

    window.zoomOut = function () { viewer?.decreaseScale(); };

    window.setZoom = function (value) {
        if (viewer) {
            viewer.currentScaleValue = value;
        }
    };

    window.toggleToc = function () {
        document.getElementById('tocSidebar')?.classList.toggle('toc-open');
    };

    window.loadOutline = async function () {
        const sidebar = document.getElementById('tocSidebar');
        const outline = pdfDoc ? await pdfDoc.getOutline() : null;
        function list(items) {
            const ul = document.createElement('ul');
            for (const item of items) {
                const li = document.createElement('li');
                const a = document.createElement('a');
                a.textContent = item.title;
                a.addEventListener('click', function () {
                    linkService.goToDestination(item.dest);
                    sidebar.classList.remove('toc-open');
                });
                li.appendChild(a);
                if (item.items && item.items.length) {
                    li.appendChild(list(item.items));
                }
                ul.appendChild(li);
            }
            return ul;
        }
        sidebar?.replaceChildren(list(outline || []));
        invoke('OnOutlineLoaded', !!(outline && outline.length));
    };

    window.performSearch = function (text) {
        query = text || '';
        if (eventBus) {
            find('');
        }
    };

    window.clearSearch = function () {
        query = '';
        eventBus?.dispatch('findbarclose', { source: null });
    };

    window.searchNext = function () {
        if (eventBus && query) {
            find('again', false);
        }
    };

    window.searchPrev = function () {
        if (eventBus && query) {
            find('again', true);
        }
    };

    // Full screen for the viewer; where the browser refuses it, the viewer covers the window instead.
    window.toggleFullscreen = async function () {
        const root = document.getElementById('viewerRoot');
        if (document.fullscreenElement) {
            await document.exitFullscreen();
            return;
        }
        try {
            await root.requestFullscreen();
        } catch {
            root.classList.toggle('position-fixed');
            root.style.inset = root.classList.contains('position-fixed') ? '0' : '';
            root.style.zIndex = root.classList.contains('position-fixed') ? '2000' : '';
            root.style.background = root.classList.contains('position-fixed') ? 'var(--bg-primary, #fff)' : '';
            refit();
        }
    };

    window.prevPage = function () { viewer?.previousPage(); };

    window.nextPage = function () { viewer?.nextPage(); };

    window.goToPage = function (page) {
        if (viewer && pdfDoc && page >= 1 && page <= pdfDoc.numPages) {
            viewer.currentPageNumber = page;
        }
    };

    // ChatBubble (the chat beside the document) opens and closes its Bootstrap off-canvas panel through these;
    // EngagementBridge hides it before opening a citation.
    function offcanvas(selector) {
        const el = document.querySelector(selector);
        return el ? bootstrap.Offcanvas.getOrCreateInstance(el) : null;
    }
    window.beldatixChat = {
        toggle: function (selector) { offcanvas(selector)?.toggle(); },
        show: function (selector) { offcanvas(selector)?.show(); },
        hide: function (selector) { offcanvas(selector)?.hide(); }
    };
})();
