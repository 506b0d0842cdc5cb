// Reports user activity (at most once a minute) to UserActivityMonitor, which keeps the session from timing out.
const events = ["pointerdown", "keydown", "wheel", "touchstart"];

export function start(dotNetRef) {
    let last = 0;
    const onActivity = function () {
        const now = Date.now();
        if (now - last < 60000) {
            return;
        }
        last = now;
        dotNetRef.invokeMethodAsync("NotifyUserActivity").catch(function () { });
    };
    events.forEach(function (name) { window.addEventListener(name, onActivity, { passive: true }); });
    return {
        dispose: function () {
            events.forEach(function (name) { window.removeEventListener(name, onActivity); });
        }
    };
}
