// Replacement of Blazor-Analytics' script: loads gtag for the measurement id once, then sends events through it.
let configured = null;
export function trackEvent(measurementId, eventName) {
    if (!measurementId) return;
    if (configured !== measurementId) {
        window.dataLayer = window.dataLayer || [];
        window.gtag = window.gtag || function () { window.dataLayer.push(arguments); };
        const script = document.createElement("script");
        script.async = true;
        script.src = "https://www.googletagmanager.com/gtag/js?id=" + encodeURIComponent(measurementId);
        document.head.appendChild(script);
        window.gtag("js", new Date());
        window.gtag("config", measurementId);
        configured = measurementId;
    }
    window.gtag("event", eventName);
}
