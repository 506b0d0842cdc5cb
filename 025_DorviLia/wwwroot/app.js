// The browser functions that the Quick Connect pages call through IJSRuntime.

// LocalTime: writes the formatted time into its element.
window.setText = function (element, text) {
    if (element) {
        element.textContent = text;
    }
};

// LocalTime: the IANA time zone of the browser, e.g. "Europe/Oslo".
window.getBrowserTimeZone = function () {
    return Intl.DateTimeFormat().resolvedOptions().timeZone;
};

// MeetingsView: reports each card (by id) that scrolls at least `threshold` into view.
window.setupScrollListener = function (dotNetHelper, selector, threshold) {
    const observer = new IntersectionObserver(function (entries) {
        entries.forEach(function (entry) {
            if (entry.isIntersecting) {
                dotNetHelper.invokeMethodAsync("OnElementScrolledIntoView", entry.target.id);
            }
        });
    }, { threshold: threshold });
    document.querySelectorAll(selector).forEach(function (element) {
        observer.observe(element);
    });
};

// MeetingsView: scrolls the carousel to the element with this id.
window.showMeeting = function (id) {
    const element = document.getElementById(id);
    if (element) {
        element.scrollIntoView({ behavior: "smooth", block: "nearest", inline: "center" });
    }
};
