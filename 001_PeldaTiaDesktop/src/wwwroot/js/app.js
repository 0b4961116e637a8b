// Functions that the desktop app's C# calls through IJSRuntime.

// MainLayout: reload the session whenever the window gets focus again. The layout is disposed with
// its reference on sign-out (the sign-in page has its own layout): the next layout replaces the
// listener, and until then a focus finds nothing to refresh.
window.registerTabFocus = function (dotNetRef) {
    window.removeEventListener('focus', window.tabFocusListener);
    window.tabFocusListener = function () {
        dotNetRef.invokeMethodAsync('NotifyTabFocus').catch(function () { });
    };
    window.addEventListener('focus', window.tabFocusListener);
};
