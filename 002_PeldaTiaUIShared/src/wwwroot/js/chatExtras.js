// The chat's other jobs in the page, added to window.chatRenderer (chat.js may define it first): drug label links
// (DrugSummaryModal), guided-workflow forms (GuidanceWorkflowBridge), engagement events and citation links
// (EngagementBridge), the handout print window (AnswerModeSwitcher), the progress strip scroll (ProgressChipStrip),
// CSV export of answer tables, and beldatixFileSave (NativeFileSaveBridge; a browser download when no native saver).
(function () {
    const renderer = window.chatRenderer = window.chatRenderer || {};

    const messageIdOf = el => {
        const owner = el.closest('[data-message-id]');
        const id = owner ? parseInt(owner.getAttribute('data-message-id'), 10) : NaN;
        return isNaN(id) ? null : id;
    };

    // One document-wide click listener; each part handles the links it knows while its .NET side is registered.
    const refs = {};
    document.addEventListener('click', e => {
        const link = e.target.closest && e.target.closest('a[href]');
        if (!link) return;
        const href = link.getAttribute('href');
        if (href.startsWith('#drug-summary:') && refs.drug) {
            e.preventDefault();
            refs.drug.invokeMethodAsync('Show', decodeURIComponent(href.slice('#drug-summary:'.length)));
        } else if (href.startsWith('#citation:') && refs.engagement) {
            // #citation:{resourceId}:{page}[:{versionId}] "quote": the source's page opens in the viewer, searching the quote.
            e.preventDefault();
            const [resourceId, page, versionId] = href.slice('#citation:'.length).split(':').map(n => parseInt(n, 10) || null);
            const title = (link.querySelector('em') || link).textContent.trim();
            refs.engagement.invokeMethodAsync('TrackEngagement', 'citation_click', messageIdOf(link), String(resourceId), JSON.stringify({ page }));
            refs.engagement.invokeMethodAsync('OpenCitationInViewer', resourceId, versionId, page, link.getAttribute('title'), title);
        } else if (/^https?:/.test(href) && refs.engagement && link.closest('assistant-message')) {
            refs.engagement.invokeMethodAsync('TrackEngagement', 'link_click', messageIdOf(link), href, null);
        }
    });

    document.addEventListener('copy', () => {
        const selection = document.getSelection();
        const node = selection && selection.anchorNode;
        const answer = node && (node.nodeType === 1 ? node : node.parentElement).closest('assistant-message');
        if (answer && refs.engagement) {
            refs.engagement.invokeMethodAsync('TrackEngagement', 'answer_copy', messageIdOf(answer), null, JSON.stringify({ length: selection.toString().length }));
        }
    });

    renderer.drugSummary = {
        init: ref => { refs.drug = ref; },
        dispose: () => { refs.drug = null; }
    };

    renderer.engagement = {
        init: ref => { refs.engagement = ref; },
        dispose: () => { refs.engagement = null; },
        // The figure callouts of a resource page (pdfViewer.js): the API's JSON, or null without a bridge or callouts.
        figureAnnotations: (resourceId, pageNumber) => refs.engagement
            ? refs.engagement.invokeMethodAsync('FetchFigureAnnotations', resourceId, pageNumber).catch(() => null)
            : Promise.resolve(null)
    };

    // A ```guidance-workflow block holds { workflow, answers, questions: [{ key, question, options: [{ value, label }] }] };
    // it becomes a form whose answers go back as the user's next message.
    function workflowForm(block) {
        const data = JSON.parse(block.textContent);
        const form = document.createElement('form');
        form.className = 'guidance-workflow card card-body my-2';
        data.questions.forEach(q => {
            const set = document.createElement('fieldset');
            set.className = 'mb-2';
            set.innerHTML = '<legend class="fs-6 fw-semibold"></legend>';
            set.firstChild.textContent = q.question;
            q.options.forEach(o => {
                const id = 'wf-' + q.key + '-' + o.value + '-' + Math.random().toString(36).slice(2, 7);
                const option = document.createElement('div');
                option.className = 'form-check';
                option.innerHTML = '<input class="form-check-input" type="radio" required><label class="form-check-label"></label>';
                Object.assign(option.firstChild, { id, name: q.key, value: o.value });
                option.lastChild.htmlFor = id;
                option.lastChild.textContent = o.label;
                set.appendChild(option);
            });
            form.appendChild(set);
        });
        const submit = document.createElement('button');
        submit.type = 'submit';
        submit.className = 'btn btn-primary btn-sm align-self-start';
        submit.textContent = '\u2192';
        form.appendChild(submit);
        form.addEventListener('submit', e => {
            e.preventDefault();
            if (!refs.workflow) return;
            const answers = Object.assign({}, data.answers || {}, { workflow: data.workflow });
            const lines = data.questions.map(q => {
                const checked = form.querySelector('input[name="' + q.key + '"]:checked');
                answers[q.key] = checked.value;
                return q.question + ' ' + checked.nextSibling.textContent;
            });
            form.querySelectorAll('input, button').forEach(i => i.disabled = true);
            refs.workflow.invokeMethodAsync('SendWorkflowMessage', lines.join('\n'), JSON.stringify(answers));
        });
        return form;
    }

    // Tables in answers get a CSV download through beldatixFileSave.
    function csvButton(table) {
        const button = document.createElement('button');
        button.type = 'button';
        button.className = 'btn btn-sm btn-link table-export';
        button.innerHTML = '<i class="bi bi-download"></i> CSV';
        button.addEventListener('click', () => {
            const csv = Array.from(table.rows).map(row => Array.from(row.cells)
                .map(cell => '"' + cell.textContent.trim().replace(/"/g, '""') + '"').join(',')).join('\r\n');
            window.beldatixFileSave.save('BELDATIX_Link_export.csv', 'text/csv', new TextEncoder().encode(csv));
        });
        return button;
    }

    function decorate() {
        if (refs.workflow) {
            document.querySelectorAll('assistant-message code.language-guidance-workflow').forEach(code => {
                try { (code.closest('pre') || code).replaceWith(workflowForm(code)); } catch { /* a block still streaming in */ }
            });
        }
        document.querySelectorAll('assistant-message table:not([data-export])').forEach(table => {
            table.setAttribute('data-export', '');
            table.after(csvButton(table));
        });
    }

    let pending = false;
    new MutationObserver(() => {
        if (pending) return;
        pending = true;
        requestAnimationFrame(() => { pending = false; decorate(); });
    }).observe(document.documentElement, { childList: true, subtree: true });

    renderer.guidanceWorkflow = {
        init: ref => { refs.workflow = ref; decorate(); },
        dispose: () => { refs.workflow = null; }
    };

    renderer.scrollStripToEnd = el => { if (el) el.scrollLeft = el.scrollWidth; };

    renderer.openPrintWindowFromMessage = (messageId, title) => {
        const source = document.querySelector('[data-message-id="' + messageId + '"]');
        const win = window.open('', '_blank');
        if (!source || !win) return;
        win.document.title = title;
        win.document.body.innerHTML = '<h1></h1>' + source.innerHTML;
        win.document.querySelector('h1').textContent = title;
        win.focus();
        win.print();
    };

    let nativeSaver = null;
    window.beldatixFileSave = {
        registerNativeSaver: ref => { nativeSaver = ref; },
        // Saves through the host's saver when one is registered, else as a browser download.
        save: async (fileName, contentType, bytes) => {
            if (nativeSaver && await nativeSaver.invokeMethodAsync('SaveAsync', fileName, contentType, bytes)) return;
            const url = URL.createObjectURL(new Blob([bytes], { type: contentType }));
            const link = Object.assign(document.createElement('a'), { href: url, download: fileName });
            document.body.appendChild(link);
            link.click();
            link.remove();
            setTimeout(() => URL.revokeObjectURL(url), 1000);
        }
    };
})();
