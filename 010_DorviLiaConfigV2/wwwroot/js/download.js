// Saves base64 content as a file in the browser.
function saveBase64(fileName, contentType, base64) {
    const link = document.createElement("a");
    link.download = fileName;
    link.href = "data:" + contentType + ";base64," + base64;
    document.body.appendChild(link);
    link.click();
    document.body.removeChild(link);
}

window.downloadFile = function (contentType, fileName, base64) {
    saveBase64(fileName, contentType, base64);
};

window.downloadFileFromBytes = function (fileName, contentType, base64) {
    saveBase64(fileName, contentType, base64);
};
