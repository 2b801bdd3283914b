// The one shared script: posts to the JSON actions, shows their answers and fills the lists.
function post(url, data) {
    return fetch(url, { method: 'POST', credentials: 'same-origin', body: new URLSearchParams(data) })
        .then(function (r) { return r.json(); });
}

// A form's named fields; a check box gives true or false.
function fields(form) {
    var data = {};
    Array.prototype.forEach.call(form.elements, function (e) {
        if (e.name) data[e.name] = e.type == 'checkbox' ? e.checked : e.value;
    });
    return data;
}

function show(id, answer) {
    document.getElementById(id).innerHTML = typeof answer == 'string' ? answer : JSON.stringify(answer);
}

// Posts a form to a JSON action and shows the answer in #msg, or hands it to then.
function submitTo(form, url, then) {
    post(url, fields(form)).then(then || function (r) { show('msg', r); });
    return false;
}

function esc(s) {
    return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; });
}

// Signs in; on failure shows the message and fetches a new captcha, since each code is tried once.
function signIn(form) {
    post(form.action, fields(form)).then(function (r) {
        if (r.result == 'ok') { location.href = root + r.url; return; }
        show('msg', esc(r));
        fetch(location.href).then(function (p) { return p.text(); }).then(function (html) {
            var page = new DOMParser().parseFromString(html, 'text/html');
            document.getElementById('captcha').innerHTML = page.getElementById('captcha').innerHTML;
            form.userinput.value = '';
        });
    });
    return false;
}

// Fills the table from a list action: each th with data-col names a field and sorts on a click by
// data-sort or that field, data-html keeps the server's markup, and act(row) gives the other cells.
function grid(table, url, rows, search, act) {
    var state = { page: 1, sort: '', order: 'asc', pages: 1 };
    var cols = Array.prototype.map.call(table.tHead.rows[0].cells, function (th) {
        var sort = th.dataset.sort || th.dataset.col;
        if (sort) th.onclick = function () {
            state.order = state.sort == sort && state.order == 'asc' ? 'desc' : 'asc';
            state.sort = sort;
            load(1);
        };
        return th;
    });
    var pager = document.createElement('p');
    table.parentNode.insertBefore(pager, table.nextSibling);
    function load(page) {
        state.page = page || state.page;
        var data = Object.assign({ page: state.page, rows: rows, sort: state.sort, order: state.order }, search());
        post(url, data).then(function (d) {
            state.pages = Math.max(1, Math.ceil(d.total / rows));
            table.tBodies[0].innerHTML = d.rows.map(function (r) {
                return '<tr>' + cols.map(function (th) {
                    var col = th.dataset.col;
                    return '<td>' + (col ? (th.dataset.html ? r[col] : esc(r[col])) : act(r)) + '</td>';
                }).join('') + '</tr>';
            }).join('');
            pager.innerHTML = 'Page ' + Math.min(state.page, state.pages) + ' of ' + state.pages + ', ' + d.total + ' in all ';
            [['&lt; Previous', state.page - 1], ['Next &gt;', state.page + 1]].forEach(function (b) {
                if (b[1] < 1 || b[1] > state.pages) return;
                var button = document.createElement('button');
                button.innerHTML = b[0];
                button.onclick = function () { load(b[1]); };
                pager.appendChild(button);
            });
        });
    }
    load(1);
    return load;
}
