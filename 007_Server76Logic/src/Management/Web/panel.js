'use strict';
// Admin panel: logs in with an administrator account, then shows and edits what the
// /admin and /api/accounts endpoints return. The session token travels in X-Admin-Session.
let token = sessionStorage.getItem('adminSession') || '';
let texts = {};
const $ = id => document.getElementById(id);
const t = key => texts[key] || key;

async function call(method, path, body) {
  const response = await fetch(path, {
    method,
    headers: { 'Content-Type': 'application/json', 'X-Admin-Session': token },
    body: body === undefined ? undefined : JSON.stringify(body)
  });
  const data = await response.json().catch(() => ({}));
  if (response.status === 401 && path !== '/admin/login') showLogin();
  if (!response.ok) throw new Error(data.error || String(response.status));
  return data;
}

function say(text) { $('message').textContent = text || ''; }

function showLogin() {
  token = '';
  sessionStorage.removeItem('adminSession');
  $('login').hidden = false;
  $('panel').hidden = true;
  $('logout').hidden = true;
}

async function showPanel() {
  $('login').hidden = true;
  $('panel').hidden = false;
  $('logout').hidden = false;
  await Promise.all([loadDashboard(), loadSettings(), loadAccounts()]);
}

function cell(row, value) {
  const td = document.createElement('td');
  td.textContent = value;
  row.appendChild(td);
  return td;
}

async function loadDashboard() {
  const data = await call('GET', '/admin/dashboard');
  const nodes = $('nodes').tBodies[0];
  nodes.replaceChildren();
  for (const node of data.nodes || []) {
    const row = nodes.insertRow();
    cell(row, node.name || node.id);
    cell(row, node.healthy ? t('Yes') : t('No'));
    cell(row, `${node.players ?? 0} / ${node.capacity ?? ''}`);
  }
  const logs = $('logs');
  logs.replaceChildren();
  for (const entry of (data.logs || []).slice().reverse()) {
    const item = document.createElement('li');
    item.className = entry.level;
    item.textContent = `${entry.time} [${entry.level}] ${entry.message}`;
    logs.appendChild(item);
  }
}

async function loadSettings() {
  const data = await call('GET', '/admin/settings');
  const form = $('settings-form');
  form.managementPort.value = data.managementPort;
  form.whitelistOnly.checked = !!data.whitelistOnly;
  $('api-key').textContent = data.webAPIKey || '';
}

async function loadAccounts() {
  const accounts = await call('GET', '/api/accounts');
  const body = $('accounts').tBodies[0];
  body.replaceChildren();
  for (const account of accounts) {
    const row = body.insertRow();
    cell(row, account.id);
    cell(row, account.username);
    cell(row, account.displayName || '');
    cell(row, account.role || '');
    cell(row, account.isAdmin ? t('Yes') : t('No'));
    const actions = cell(row, '');
    const edit = document.createElement('button');
    edit.type = 'button';
    edit.textContent = t('Edit');
    edit.addEventListener('click', () => {
      const form = $('account-form');
      form.accountId.value = account.id;
      form.username.value = account.username;
      form.password.value = '';
      form.displayName.value = account.displayName || '';
      form.role.value = account.role || '*';
      form.isAdmin.checked = !!account.isAdmin;
    });
    const remove = document.createElement('button');
    remove.type = 'button';
    remove.textContent = t('Delete');
    remove.addEventListener('click', async () => {
      if (!confirm(`${t('Delete')} ${account.username}?`)) return;
      try { await call('DELETE', `/api/accounts/${account.id}`); await loadAccounts(); say(''); }
      catch (error) { say(error.message); }
    });
    actions.append(edit, ' ', remove);
  }
}

async function loadLanguage(code) {
  const response = await fetch(`/language/${encodeURIComponent(code)}`);
  if (!response.ok) return;
  texts = (await response.json()).Texts || {};
  document.querySelectorAll('[data-text]').forEach(element => { element.textContent = t(element.dataset.text); });
  localStorage.setItem('adminLanguage', code);
}

async function loadLanguages() {
  const languages = await (await fetch('/languages')).json();
  const select = $('language');
  for (const language of languages) select.add(new Option(language.name, language.code));
  const wanted = localStorage.getItem('adminLanguage') || 'en';
  if (languages.some(language => language.code === wanted)) select.value = wanted;
  if (select.value) await loadLanguage(select.value);
  select.addEventListener('change', () => loadLanguage(select.value));
}

$('login-form').addEventListener('submit', async event => {
  event.preventDefault();
  const form = event.target;
  try {
    const data = await call('POST', '/admin/login', { username: form.username.value, password: form.password.value });
    token = data.token;
    sessionStorage.setItem('adminSession', token);
    form.password.value = '';
    say('');
    await showPanel();
  } catch (error) { say(t('LoginFailed')); }
});

$('logout').addEventListener('click', async () => {
  try { await call('POST', '/admin/logout'); } catch (error) { /* the session is dropped either way */ }
  showLogin();
});

$('refresh').addEventListener('click', () => loadDashboard().catch(error => say(error.message)));

$('settings-form').addEventListener('submit', async event => {
  event.preventDefault();
  const form = event.target;
  try {
    await call('PUT', '/admin/settings', { managementPort: Number(form.managementPort.value), whitelistOnly: form.whitelistOnly.checked });
    say(t('Saved'));
  } catch (error) { say(error.message); }
});

$('new-key').addEventListener('click', async () => {
  try { $('api-key').textContent = (await call('POST', '/admin/key')).key; }
  catch (error) { say(error.message); }
});

$('account-form').addEventListener('submit', async event => {
  event.preventDefault();
  const form = event.target;
  const input = {
    username: form.username.value,
    password: form.password.value,
    displayName: form.displayName.value || null,
    role: form.role.value || '*',
    isAdmin: form.isAdmin.checked
  };
  try {
    if (form.accountId.value) await call('PUT', `/api/accounts/${form.accountId.value}`, input);
    else await call('POST', '/api/accounts', input);
    form.reset();
    form.accountId.value = '';
    await loadAccounts();
    say(t('Saved'));
  } catch (error) { say(error.message); }
});

loadLanguages()
  .then(() => token ? showPanel() : showLogin())
  .catch(() => showLogin());
