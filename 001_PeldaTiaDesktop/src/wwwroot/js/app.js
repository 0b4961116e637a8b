// Functions that the desktop app's C# calls through IJSRuntime.

// MainLayout: reload the session whenever the window gets focus again.
window.registerTabFocus = function (dotNetRef) {
    window.addEventListener('focus', function () {
        dotNetRef.invokeMethodAsync('NotifyTabFocus');
    });
};
