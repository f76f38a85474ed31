// Reaches the Focus Lock host every few seconds (which is how Start knows the extension runs) and,
// while its session runs, keeps Chrome on the session's sites and, with the tab lock, on one tab.
const host = 'site.focuslock.session';
let port = null, session = { active: false }, lockedId = null, startTab = null;

function live() { return session.active && session.end > Date.now(); }

// The app filter's rule: a listed page is blocked in block mode, an unlisted one in allow mode.
function blocked(url) {
  if (!live() || !session.filter || !session.sites || !session.sites.length) return false;
  let page;
  try { page = new URL(url); } catch (e) { return false; }
  if (page.protocol !== 'http:' && page.protocol !== 'https:') return false;
  const name = page.hostname.toLowerCase();
  const listed = session.sites.some(domain => name === domain || name.endsWith('.' + domain));
  return listed !== session.allow;
}

function check(tab) { if (blocked(tab.pendingUrl || tab.url)) chrome.tabs.update(tab.id, { url: 'about:blank' }); }

function locked(tab) { return live() && session.lockTab && lockedId === session.id && tab.id !== startTab; }

function guard(tab) { if (locked(tab)) chrome.tabs.remove(tab.id); else check(tab); }

async function apply() {
  if (!live()) return;
  if (session.lockTab && lockedId !== session.id) {
    const [tab] = await chrome.tabs.query({ active: true, lastFocusedWindow: true });
    lockedId = session.id; startTab = tab ? tab.id : null;
  }
  for (const tab of await chrome.tabs.query({})) guard(tab);
}

function connect() {
  port = chrome.runtime.connectNative(host);
  port.onMessage.addListener(reply => { session = reply; apply(); });
  port.onDisconnect.addListener(() => { port = null; setTimeout(connect, 1000); });
  port.postMessage({ ping: true });
}

chrome.tabs.onCreated.addListener(guard);
chrome.tabs.onUpdated.addListener((id, change, tab) => { if (change.url) check(tab); });
chrome.runtime.onStartup.addListener(() => port || connect());
chrome.runtime.onInstalled.addListener(() => port || connect());
setInterval(() => { if (port) port.postMessage({ ping: true }); }, 3000);
connect();
