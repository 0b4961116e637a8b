// Badge and upgrade modals (BadgeEarnedModal, ConfettiUpgradeModal): Bootstrap modals shown by selector,
// confetti from canvas-confetti (window.confetti, lib/canvas-confetti/confetti.browser.js of the host page).
window.badgeModalInterop = {
    show: function (selector) {
        var element = document.querySelector(selector);
        if (element) {
            bootstrap.Modal.getOrCreateInstance(element).show();
        }
    }
};

window.confettiInterop = Object.assign(window.confettiInterop || {}, {
    // The modal with one burst from the middle (above the modal backdrop).
    triggerAndShow: function (selector) {
        badgeModalInterop.show(selector);
        confetti({ particleCount: 150, spread: 70, origin: { y: 0.6 }, zIndex: 2000 });
    },
    // Platinum badges: the modal with three waves from both sides in platinum colours.
    triggerPlatinum: function (selector) {
        badgeModalInterop.show(selector);
        var colors = ['#e5e4e2', '#b9f2ff', '#ffffff', '#c0c0c0'];
        [0, 300, 600].forEach(function (delay) {
            setTimeout(function () {
                confetti({ particleCount: 80, angle: 60, spread: 70, origin: { x: 0, y: 0.7 }, colors: colors, zIndex: 2000 });
                confetti({ particleCount: 80, angle: 120, spread: 70, origin: { x: 1, y: 0.7 }, colors: colors, zIndex: 2000 });
            }, delay);
        });
    }
});
