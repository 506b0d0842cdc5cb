// Global functions the components call through IJSRuntime.

window.copyTextToClipboard = function (text) {
    return navigator.clipboard.writeText(text);
};

window.getLocalStorageItem = function (key) {
    return localStorage.getItem(key);
};

window.setLocalStorageItem = function (key, value) {
    localStorage.setItem(key, value);
};

// Reads the clipboard, HTML first (pasted invites), else plain text. Failures come back as "[ERROR]" + message.
window.getClipboardHtml = async function () {
    try {
        if (navigator.clipboard.read) {
            const items = await navigator.clipboard.read();
            for (const item of items) {
                if (item.types.includes("text/html")) {
                    return await (await item.getType("text/html")).text();
                }
            }
        }
        return await navigator.clipboard.readText();
    } catch (e) {
        return "[ERROR]" + (e && e.message ? e.message : e);
    }
};

// Calls OnWindowResize on the component once the window has stopped resizing.
window.registerResizeHandler = function (dotNetRef) {
    let timer = null;
    window.addEventListener("resize", function () {
        clearTimeout(timer);
        timer = setTimeout(function () {
            dotNetRef.invokeMethodAsync("OnWindowResize").catch(function () { });
        }, 200);
    });
};

// Google sign-in runs in a popup; the google-oauth-callback page tells the opening tab, matched by state.
window.googleOAuthInterop = (function () {
    const channelName = "dorvilia-google-oauth";
    const waiting = {};

    const channel = "BroadcastChannel" in window ? new BroadcastChannel(channelName) : null;
    if (channel) {
        channel.onmessage = function (event) {
            const entry = waiting[event.data.state];
            if (entry) {
                entry.dotNetRef.invokeMethodAsync("OnGoogleAuthorizationCompleted", event.data.state, event.data.success);
            }
        };
    }

    return {
        startAuthorization: function (dotNetRef, authorizationUrl, state) {
            waiting[state] = { dotNetRef: dotNetRef, popup: window.open(authorizationUrl, "_blank") };
        },
        notifyCallback: function (state, success) {
            const message = { state: state, success: success };
            if (channel) {
                channel.postMessage(message);
            }
            if (window.opener && window.opener.googleOAuthInterop) {
                window.opener.googleOAuthInterop.receive(message);
            }
            setTimeout(function () { window.close(); }, 500);
        },
        receive: function (message) {
            const entry = waiting[message.state];
            if (entry) {
                entry.dotNetRef.invokeMethodAsync("OnGoogleAuthorizationCompleted", message.state, message.success);
            }
        },
        dispose: function (state) {
            delete waiting[state];
        }
    };
})();
