// Lets components re-run Flowbite's set-up after they render new markup.
window.flowbiteInterop = {
    initializeFlowbite: function () {
        if (typeof window.initFlowbite === "function") {
            window.initFlowbite();
        }
    }
};
