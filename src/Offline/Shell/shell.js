// The offline shell: every page asks the desktop client for stored records through the
// offline-store bridge messages and shows what comes back.
const pending = new Map();
window.chrome?.webview?.addEventListener('message', event => {
  const data = event.data || {};
  if (data.type !== 'offline-store-result' || !pending.has(data.id)) return;
  const { resolve, reject } = pending.get(data.id);
  pending.delete(data.id);
  data.ok ? resolve(data.value) : reject(new Error(data.error));
});
const store = (operation, data) => new Promise((resolve, reject) => {
  const id = crypto.randomUUID();
  pending.set(id, { resolve, reject });
  window.chrome.webview.postMessage({ type: 'offline-store', id, operation, data });
});
const show = (text) => { document.getElementById('output').textContent = text; window.dispatchEvent(new CustomEvent('calvivia-mailbox-ready')); };
const params = new URLSearchParams(location.search);
const page = document.body.dataset.page;

if (page === 'index') {
  store('read-many', { keys: ['network', 'access', 'queue'] })
    .then(items => show(JSON.stringify(items, null, 2)), error => show(error.message));
  document.getElementById('save').addEventListener('submit', async event => {
    event.preventDefault();
    const key = document.getElementById('key').value;
    const current = await store('read', { key });
    const ok = await store('commit', { changes: [{ key, expected: current ? current.Version : 0, value: document.getElementById('value').value }] })
      .catch(error => error.message);
    show(ok === true ? JSON.stringify(await store('read', { key }), null, 2) : String(ok));
  });
} else if (page === 'message') {
  store('read', { key: params.get('key') || '' })
    .then(item => show(item ? item.Value : 'Dit bericht is niet lokaal opgeslagen.'), error => show(error.message));
} else if (page === 'attachment') {
  const url = '/api.php?' + new URLSearchParams({ action: 'attachment', ...(params.get('account') ? { account: params.get('account') } : {}),
    folder: params.get('folder') || '', uid: params.get('uid') || '', part: params.get('part') || '' });
  fetch(url).then(async response => {
    const blob = await response.blob();
    show(response.ok ? `${blob.type || 'bijlage'}, ${blob.size} bytes` : 'Deze bijlage is niet lokaal beschikbaar.');
    if (response.ok) document.getElementById('open').href = URL.createObjectURL(blob);
  }, () => show('Deze bijlage is niet lokaal beschikbaar.'));
}
