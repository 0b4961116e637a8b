// Functions that the shared chat (Chat, ChatSession) calls through IJSRuntime, and the <assistant-message>
// element that shows an answer's markdown (rendered with marked, lib/marked/marked.umd.js).

// ChatSession.StreamAsync: posts the question and hands each server-sent event of the answer to the session.
// "data:" events carry one MessageDTO; "complete" carries { threadId, remainingMessages }; "message-limit" ends
// a send refused for the allowance. The promise settles when the stream ends: it resolves on an HTTP error or an
// early end (the session then reports a server failure) and rejects only when the network fails.
window.streamSSE = async function (url, payload, threadId, token, dotNetRef, streamId) {
    if (threadId !== null && threadId !== undefined) {
        url += (url.indexOf('?') < 0 ? '?' : '&') + 'threadId=' + encodeURIComponent(threadId);
    }
    const response = await fetch(url, {
        method: 'POST',
        headers: { 'Content-Type': 'application/json', 'Accept': 'text/event-stream', 'Authorization': 'Bearer ' + token },
        body: payload
    });
    if (!response.ok || !response.body) {
        return;
    }
    const reader = response.body.getReader();
    const decoder = new TextDecoder();
    let buffer = '';
    for (;;) {
        const { value, done } = await reader.read();
        buffer += decoder.decode(value, { stream: !done });
        let end;
        while ((end = buffer.indexOf('\n\n')) >= 0) {
            const block = buffer.slice(0, end);
            buffer = buffer.slice(end + 2);
            // One at a time, so the session sees the events in the order they came.
            await dispatchChatEvent(block, dotNetRef, streamId);
        }
        if (done) {
            return;
        }
    }
};

async function dispatchChatEvent(block, dotNetRef, streamId) {
    let name = 'message';
    const data = [];
    for (const line of block.split('\n')) {
        if (line.startsWith('event:')) {
            name = line.slice(6).trim();
        } else if (line.startsWith('data:')) {
            data.push(line.slice(5).replace(/^ /, ''));
        }
    }
    try {
        if (name === 'complete') {
            const info = JSON.parse(data.join('\n'));
            await dotNetRef.invokeMethodAsync('OnStreamComplete', info.threadId, info.remainingMessages ?? null, streamId);
        } else if (name === 'message-limit') {
            await dotNetRef.invokeMethodAsync('OnMessageLimit', streamId);
        } else if (data.length > 0) {
            await dotNetRef.invokeMethodAsync('OnStreamUpdate', data.join('\n'), streamId);
        }
    } catch (error) {
        // A callback that fails is not a network failure: the stream goes on.
        console.error('Chat stream event failed', error);
    }
}

// The element that scrolls the conversation: the nearest scrollable ancestor of the message list, else the page.
function chatScroller() {
    for (let el = document.querySelector('.chat-messages'); el; el = el.parentElement) {
        if (/(auto|scroll)/.test(getComputedStyle(el).overflowY) && el.scrollHeight > el.clientHeight) {
            return el;
        }
    }
    return document.scrollingElement;
}

let chatStickToBottom = true;

function updateChatScrollArrow() {
    const scroller = chatScroller();
    chatStickToBottom = scroller.scrollHeight - scroller.scrollTop - scroller.clientHeight < 80;
    const arrow = document.getElementById('chatScrollArrow');
    if (arrow) {
        arrow.style.display = chatStickToBottom ? 'none' : 'block';
    }
}

// Chat: follows the answer down while the reader is at the bottom, and shows #chatScrollArrow when they are not.
window.initializeChatScroll = function () {
    if (!window.chatScrollInitialized) {
        window.chatScrollInitialized = true;
        document.addEventListener('scroll', updateChatScrollArrow, true);
        window.addEventListener('resize', updateChatScrollArrow);
        document.addEventListener('click', function (e) {
            if (e.target.closest && e.target.closest('#chatScrollArrow')) {
                e.preventDefault();
                window.scrollChatToBottom();
            }
        });
        new MutationObserver(function () {
            if (chatStickToBottom && document.querySelector('.chat-messages')) {
                window.scrollChatToBottom();
            }
        }).observe(document.body, { childList: true, subtree: true, characterData: true, attributes: true, attributeFilter: ['markdown'] });
    }
    chatStickToBottom = true;
    updateChatScrollArrow();
};

window.scrollChatToBottom = function () {
    const scroller = chatScroller();
    scroller.scrollTop = scroller.scrollHeight;
    chatStickToBottom = true;
    const arrow = document.getElementById('chatScrollArrow');
    if (arrow) {
        arrow.style.display = 'none';
    }
};

// <assistant-message markdown="..." data-streaming="true|false" data-message-id="...">: the answer's markdown as HTML,
// rendered again each time the markdown attribute changes (each streamed chunk).
class AssistantMessage extends HTMLElement {
    static get observedAttributes() {
        return ['markdown'];
    }

    connectedCallback() {
        this.render();
    }

    attributeChangedCallback() {
        this.render();
    }

    render() {
        const markdown = this.getAttribute('markdown') || '';
        if (window.marked) {
            this.innerHTML = window.marked.parse(markdown);
        } else {
            this.textContent = markdown;
        }
    }
}

customElements.define('assistant-message', AssistantMessage);
