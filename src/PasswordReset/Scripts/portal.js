// Calls the portal's JSON actions: posts the form's fields to the action, then, unless handle(reply) deals with the
// reply itself, goes on to the next page on success or shows the reply's Message in the form's .message element.
// An action that redirects (to an error page) takes the browser there.
function portalPost(form, action, next, handle) {
    fetch(action, { method: 'POST', body: new URLSearchParams(new FormData(form)), credentials: 'same-origin' })
        .then(function (response) {
            if (response.redirected) { window.location.href = response.url; return; }
            return response.json().then(function (reply) {
                if (handle && handle(reply)) { return; }
                if (reply.Success === true || reply.r === 'Ok') { window.location.href = next; }
                else { form.querySelector('.message').textContent = reply.Message || 'The details could not be saved.'; }
            });
        });
    return false;
}
