// Sends the forms and buttons of the web console as JSON to its API and shows the answer.
function postJson(url, data, status) {
    status.textContent = '...';
    return fetch(url, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(data) })
        .then(function (response) { return response.json(); })
        .then(function (result) { status.textContent = result.status; return result; })
        .catch(function (error) { status.textContent = error; });
}

function savePreferences(form) {
    postJson('/api/preferences', {
        webUiLanguageIsoCode: form.webUiLanguageIsoCode.value,
        webUiItemsPerPage: parseInt(form.webUiItemsPerPage.value, 10),
        webUiShowUtcTime: form.webUiShowUtcTime.checked
    }, form.querySelector('.status')).then(function (result) {
        if (result && result.status === 'Ok') {
            location.reload();
        }
    });
    return false;
}

function saveDebug(form) {
    var data = {};
    form.querySelectorAll('input[type=checkbox]').forEach(function (input) { data[input.name] = input.checked; });
    postJson('/api/debug', data, form.querySelector('.status'));
    return false;
}

function updateLicence(button) {
    postJson('/api/licence/update', {}, button.nextElementSibling);
}
