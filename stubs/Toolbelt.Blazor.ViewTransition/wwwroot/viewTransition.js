// Replacement of Toolbelt.Blazor.ViewTransition's script: begin() starts a view transition that waits until end().
let finish = null;
export function begin() {
    if (!document.startViewTransition) return Promise.resolve();
    return new Promise(started => {
        document.startViewTransition(() => { started(); return new Promise(done => { finish = done; }); });
    });
}
export function end() {
    if (finish) { finish(); finish = null; }
}
