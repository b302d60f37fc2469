// Browser helpers called from the panel's components through JS interop.

// Downloads a URL under the given file name through a temporary link.
window.solrovexDownload = function (url, fileName) {
    const a = document.createElement('a');
    a.href = url;
    a.download = fileName || '';
    document.body.appendChild(a);
    a.click();
    a.remove();
};

// Opens a URL in a new tab.
window.openUrl = function (url) {
    window.open(url, '_blank', 'noopener');
};

// Scrolls the element with the given id into view.
window.solrovexScrollIntoView = function (id) {
    const el = document.getElementById(id);
    if (el) el.scrollIntoView({ behavior: 'smooth', block: 'start' });
};

// Live server figures: joins StatsHub (/hubs/stats) and hands each "StatsUpdate" push to the
// component's [JSInvokable] OnStatsUpdate. The returned handle's stop() leaves the hub.
window.solrovexStatsHub = {
    start: function (dotnetRef) {
        const conn = new signalR.HubConnectionBuilder().withUrl('/hubs/stats').withAutomaticReconnect().build();
        conn.on('StatsUpdate', data => dotnetRef.invokeMethodAsync('OnStatsUpdate', data));
        conn.start();
        return { stop: () => conn.stop() };
    }
};

// File manager uploads: a hidden <input type="file"> picked by id, then one POST per file to
// api/files/upload with the antiforgery token from api/files/csrf. Progress and results go back to
// the component's [JSInvokable] methods OnUploadProgress, OnUploadResult and OnUploadFinished.
window.solrovexFileUpload = {
    trigger: function (inputId) {
        const input = document.getElementById(inputId);
        if (input) input.click();
    },

    listSelected: function (inputId) {
        const input = document.getElementById(inputId);
        if (!input || !input.files) return [];
        return Array.from(input.files).map(f => ({ name: f.name, size: f.size }));
    },

    clearSelection: function (inputId) {
        const input = document.getElementById(inputId);
        if (input) input.value = '';
    },

    // names, when given, limits the upload to the picked files of those names.
    upload: async function (inputId, domainId, relativePath, dotnetRef, names) {
        const input = document.getElementById(inputId);
        const files = (input && input.files ? Array.from(input.files) : []).filter(f => !names || names.includes(f.name));
        try {
            let token = '';
            if (files.length > 0) {
                const resp = await fetch('/api/files/csrf', { credentials: 'same-origin' });
                if (resp.ok) token = (await resp.json()).token || '';
            }
            for (const file of files) {
                const result = await new Promise(resolve => {
                    const form = new FormData();
                    form.append('domainId', String(domainId));
                    form.append('relativePath', relativePath || '');
                    form.append('file', file, file.name);
                    const xhr = new XMLHttpRequest();
                    xhr.open('POST', '/api/files/upload');
                    xhr.setRequestHeader('X-CSRF-TOKEN', token);
                    xhr.upload.onprogress = e => {
                        if (e.lengthComputable)
                            dotnetRef.invokeMethodAsync('OnUploadProgress', file.name, Math.round(e.loaded * 100 / e.total));
                    };
                    xhr.onload = () => resolve({ ok: xhr.status >= 200 && xhr.status < 300, message: xhr.responseText || ('HTTP ' + xhr.status) });
                    xhr.onerror = () => resolve({ ok: false, message: 'Network error' });
                    xhr.send(form);
                });
                await dotnetRef.invokeMethodAsync('OnUploadResult', file.name, result.ok, result.ok ? '' : result.message);
            }
        } finally {
            if (input) input.value = '';
            await dotnetRef.invokeMethodAsync('OnUploadFinished');
        }
    }
};

// Sign-in and MFA: POSTs JSON from the browser, so the auth cookie set by the response is stored
// here. Returns { ok, status, redirectUrl, message } for the component to act on.
window.selnevexPostJson = async function (url, body) {
    const resp = await fetch(url, {
        method: 'POST',
        credentials: 'same-origin',
        headers: { 'Content-Type': 'application/json', 'Accept': 'application/json' },
        body: JSON.stringify(body)
    });
    const text = await resp.text();
    let data = null;
    try { data = text ? JSON.parse(text) : null; } catch { data = null; }
    let message = null;
    if (!resp.ok) {
        if (typeof data === 'string') message = data;
        else if (data && (data.title || data.detail)) message = data.detail || data.title;
        else if (!data && text) message = text;
        else message = 'Request failed (HTTP ' + resp.status + ').';
    }
    return {
        ok: resp.ok,
        status: resp.status,
        redirectUrl: data && typeof data === 'object' ? (data.redirectUrl || null) : null,
        message: message
    };
};
