/*
 * Hosts the webmail site in a WebView2 window that may only show pages from one HTTPS host,
 * derived from the account address, and injects a bridge script that exchanges JSON web messages
 * with the native side. The primary window (constructed with initializeOnShow true) asks for an
 * address if none is remembered. It then creates the WebView2 environment, registers the bridge,
 * loads the home page and starts an update check. Secondary windows are created in
 * OnNewWindowRequested on the same environment to host popups. OnWebMessageReceived validates each
 * message from the script and hands it to the credential store, the tray icon, the updater or the
 * status panel, and replies go back through PostWebMessageAsJson. AllowedHost and accountAddress
 * are shared by every URL check, and helper objects read them through lambdas, so
 * SwitchServerAsync must update them before it registers a new bridge.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using CalviVia.Windows.Offline;

namespace CalviVia.Windows;

sealed class WebmailForm : Form
{
    /// <summary>
    /// Address of the signed-in account. Helper objects read it through lambdas and see later
    /// changes, and BridgeForAccount writes it into the script as the preferred login name.
    /// </summary>
    string accountAddress = "";
    /// <summary>
    /// Id returned when the bridge is registered. SwitchServerAsync removes the script with this id
    /// before adding one for the new host, so only one bridge stays registered.
    /// </summary>
    string? nativeScriptId;
    /// <summary>
    /// The only host that IsAllowedWebmailUri and IsAllowedInternalUrl accept. It stays empty until
    /// the constructor, the address dialog or SwitchServerAsync derives it from an address through
    /// MailServerAddress.HostFor.
    /// </summary>
    string AllowedHost = "";
    string HomeUrl => "https://" + AllowedHost + "/";
    /// <summary>
    /// Created in InitializeAsync and created again in SwitchServerAsync. It receives the three
    /// attachment-drag message types and is disposed in OnFormClosed.
    /// </summary>
    AttachmentDragController? attachmentDrag;
    /// <summary>
    /// Bridge that runs in the top frame of each document, but only on the allowed origin that
    /// BridgeForAccount fills in, and only once per page. It wraps window.fetch so that remembered
    /// logins, account adds and removes, and logouts go to native-auth.php with device tokens
    /// attached. It reads session responses to decide between token login, restoring linked
    /// accounts or reporting auth-ready. It keeps sessions alive every five minutes and whenever
    /// the page becomes visible again, counts unread badges, and handles F5, Ctrl+R and Ctrl+U
    /// itself. It only learns stored tokens through the "stored-device-tokens" reply to its
    /// "request-login" message.
    /// </summary>
    const string NativeBridgeScript = """
    (() => {
      if (window.top !== window
          || location.origin !== __XELAMAIL_ORIGIN__
          || window.__calviviaNativeBridgeInstalled
          || !window.chrome?.webview) return;
      window.__calviviaNativeBridgeInstalled = true;
      const post = message => { try { window.chrome.webview.postMessage(message); } catch {} };
      let lastUnread = null;
      let pendingLogin = false;
      let storedDeviceToken = null;
      let storedDeviceTokens = [];
      let tokenLoginStarted = false;
      let sessionAuthenticated = null;
      let sessionCsrf = '';
      let sessionAddress = '';
      let sessionAccountAddresses = new Set();
      let linkedRestoreStarted = false;
      let reloadAfterTokenSave = false;
      let storedCredentialState = 'unknown';
      let authReadyReported = false;
      let sessionRecoveryStarted = false;

      const signalAuthReady = (force = false) => {
        if (authReadyReported && !force) return;
        authReadyReported = true;
        const mailView = document.getElementById('mailView');
        post({ type: 'auth-ready', view: mailView && !mailView.hidden ? 'mail' : 'login', force });
      };

      const beginSessionRecovery = () => {
        if (!storedDeviceToken) return false;
        if (!sessionRecoveryStarted) {
          sessionRecoveryStarted = true;
          sessionAuthenticated = false;
          tokenLoginStarted = false;
          linkedRestoreStarted = false;
          sessionAccountAddresses = new Set();
          post({ type: 'session-recovering' });
          attemptDeviceTokenLogin();
        }
        return true;
      };

      async function attemptDeviceTokenLogin() {
        if (!storedDeviceToken || tokenLoginStarted || sessionAuthenticated !== false) return;
        tokenLoginStarted = true;
        const loginError = document.getElementById('loginError');
        try {
          const response = await OriginalFetch('/native-auth.php?action=token-login', {
            method: 'POST',
            signal: AbortSignal.timeout(8000),
            credentials: 'same-origin',
            headers: { Accept: 'application/json', 'Content-Type': 'application/json' },
            body: JSON.stringify({ device_token: storedDeviceToken.token })
          });
          const data = await response.json().catch(() => ({}));
          if (!response.ok || data.ok === false || !data.device_token) {
            if (response.status === 401 || data.code === 'DEVICE_TOKEN_INVALID') {
              const invalidUsername = storedDeviceToken?.username || '';
              storedDeviceToken = null;
              storedDeviceTokens = storedDeviceTokens.filter(item => item.username !== invalidUsername);
              storedCredentialState = 'none';
              post({ type: 'clear-login', username: invalidUsername });
            }
            sessionRecoveryStarted = false;
            tokenLoginStarted = false;
            if (loginError) {
              loginError.hidden = false;
              loginError.textContent = data.error || 'Automatisch aanmelden is niet gelukt. Meld eenmaal aan met je wachtwoord.';
            }
            signalAuthReady(true);
            return;
          }
          storedDeviceToken = {
            username: String(data.user?.address || storedDeviceToken.username || ''),
            token: String(data.device_token)
          };
          reloadAfterTokenSave = true;
          post({ type: 'save-device-token', username: storedDeviceToken.username, token: storedDeviceToken.token, primary: true });
        } catch {
          sessionRecoveryStarted = false;
          tokenLoginStarted = false;
          if (loginError) {
            loginError.hidden = false;
            loginError.textContent = 'Automatisch aanmelden kon de server niet bereiken. Probeer het opnieuw.';
          }
          signalAuthReady(true);
        }
      }

      async function restoreLinkedAccounts() {
        if (!sessionAuthenticated || !sessionCsrf || !sessionAddress || linkedRestoreStarted) return;
        if (storedCredentialState === 'unknown') return;
        const linkedTokens = storedDeviceTokens.filter(item => !item.primary
          && item.username !== sessionAddress
          && !sessionAccountAddresses.has(item.username));
        linkedRestoreStarted = true;
        if (!linkedTokens.length) return;
        let changed = false;
        for (const saved of linkedTokens) {
          try {
            const response = await OriginalFetch('/native-auth.php?action=account-token-add', {
              method: 'POST', credentials: 'same-origin',
              signal: AbortSignal.timeout(8000),
              headers: { Accept: 'application/json', 'Content-Type': 'application/json', 'X-CSRF-Token': sessionCsrf },
              body: JSON.stringify({ device_token: saved.token })
            });
            const data = await response.json().catch(() => ({}));
            if (!response.ok || data.ok === false || !data.device_token) {
              if (response.status === 401 || data.code === 'DEVICE_TOKEN_INVALID') {
                post({ type: 'clear-login', username: saved.username });
              }
              continue;
            }
            saved.username = String(data.account?.address || saved.username);
            saved.token = String(data.device_token);
            sessionAccountAddresses.add(saved.username.toLowerCase());
            post({ type: 'save-device-token', username: saved.username, token: saved.token, primary: false });
            changed = true;
          } catch {}
        }
        if (changed) window.dispatchEvent(new CustomEvent('calvivia-accounts-changed'));
      }

      window.addEventListener('calvivia-request-linked-accounts', event => {
        sessionCsrf = String(event.detail?.csrf || sessionCsrf || '');
        sessionAddress = String(event.detail?.address || sessionAddress || '').toLowerCase();
        if (Array.isArray(event.detail?.accounts)) {
          sessionAccountAddresses = new Set(event.detail.accounts.map(address => String(address || '').toLowerCase()).filter(Boolean));
        }
        restoreLinkedAccounts();
      });
      window.addEventListener('calvivia-forget-account', event => {
        const username = String(event.detail?.address || '').toLowerCase();
        if (!username) return;
        storedDeviceTokens = storedDeviceTokens.filter(item => item.username !== username);
        if (storedDeviceToken?.username === username) storedDeviceToken = null;
        post({ type: 'clear-login', username });
      });

      window.chrome.webview.addEventListener('message', event => {
        const data = event.data || {};
        if (data.type === 'client-info') {
          const version = document.getElementById('nativeClientVersion');
          if (version) version.textContent = `Windows-client ${String(data.version || '')}`;
          return;
        }
        if (data.type === 'device-token-saved') {
          if (reloadAfterTokenSave) {
            reloadAfterTokenSave = false;
            location.reload();
          }
          return;
        }
        if (data.type === 'stored-device-tokens') {
          storedDeviceTokens = Array.isArray(data.tokens) ? data.tokens.map(item => ({
            username: String(item.username || '').toLowerCase(),
            token: String(item.token || ''),
            primary: item.primary === true
          })).filter(item => item.username && item.token) : [];
          storedDeviceToken = storedDeviceTokens.find(item => item.primary) || null;
          if (storedDeviceToken) {
            storedCredentialState = 'token';
            const username = document.getElementById('loginUser');
            const remember = document.getElementById('nativeRememberLogin');
            if (username && storedDeviceToken.username) username.value = storedDeviceToken.username;
            if (remember) remember.checked = true;
            attemptDeviceTokenLogin();
            restoreLinkedAccounts();
          } else {
            storedCredentialState = 'none';
            if (sessionAuthenticated === false) signalAuthReady();
          }
          return;
        }
        if (data.type !== 'stored-login') return;
        if (!data.found) {
          storedCredentialState = 'none';
          if (sessionAuthenticated === false) signalAuthReady();
          return;
        }
        storedCredentialState = 'legacy';
        const username = document.getElementById('loginUser');
        const password = document.getElementById('loginPassword');
        const remember = document.getElementById('nativeRememberLogin');
        if (!username || !password || !remember) return;
        const storedUsername = String(data.username || '');
        const storedPassword = String(data.password || '');
        username.value = storedUsername;
        password.value = storedPassword;
        remember.checked = true;
        window.setTimeout(() => {
          const loginView = document.getElementById('loginView');
          if (!loginView?.hidden && storedUsername && storedPassword) {
            // De sessiecontrole van de webmail roept bij een verlopen sessie
            // showLogin() aan en leegt daarbij bewust het wachtwoordveld.
            // Vul de Windows-referentie daarom pas vlak voor submit opnieuw in.
            username.value = storedUsername;
            password.value = storedPassword;
            remember.checked = true;
            document.getElementById('loginForm')?.requestSubmit();
          }
        }, 700);
      });

      const OriginalFetch = window.fetch.bind(window);
      window.fetch = async (...argumentsList) => {
        let input = argumentsList[0];
        let options = argumentsList[1] || {};
        let requestedUrl = new URL(input instanceof Request ? input.url : String(input), location.href);
        const requestedMethod = String(options.method || (input instanceof Request ? input.method : 'GET')).toUpperCase();
        let nativeLogin = false;
        let nativeAccountAdd = false;
        let nativeAccountRemove = '';

        if (requestedMethod === 'POST' && requestedUrl.origin === location.origin && requestedUrl.searchParams.get('action') === 'login') {
          const remember = document.getElementById('nativeRememberLogin');
          if (remember?.checked) {
            try {
              const body = JSON.parse(String(options.body || '{}'));
              body.remember_device = true;
              body.device_label = 'XelaMail voor Windows';
              requestedUrl.pathname = '/native-auth.php';
              options = { ...options, body: JSON.stringify(body) };
              argumentsList = [requestedUrl, options];
              nativeLogin = true;
            } catch {}
          }
        } else if (requestedMethod === 'POST' && requestedUrl.origin === location.origin && requestedUrl.searchParams.get('action') === 'account') {
          try {
            const body = JSON.parse(String(options.body || '{}'));
            if (body.operation === 'add') {
              body.device_label = 'XelaMail voor Windows';
              requestedUrl.pathname = '/native-auth.php';
              requestedUrl.searchParams.set('action', 'account-add');
              options = { ...options, body: JSON.stringify(body) };
              argumentsList = [requestedUrl, options];
              nativeAccountAdd = true;
            } else if (body.operation === 'remove') {
              nativeAccountRemove = String(body.address || '').toLowerCase();
              const saved = storedDeviceTokens.find(item => item.username === nativeAccountRemove);
              body.device_token = saved?.token || '';
              requestedUrl.pathname = '/native-auth.php';
              requestedUrl.searchParams.set('action', 'account-remove');
              options = { ...options, body: JSON.stringify(body) };
              argumentsList = [requestedUrl, options];
            }
          } catch {}
        } else if (requestedMethod === 'POST' && requestedUrl.origin === location.origin && requestedUrl.searchParams.get('action') === 'logout' && storedDeviceTokens.length) {
          try {
            const body = JSON.parse(String(options.body || '{}'));
            body.device_tokens = storedDeviceTokens.map(item => item.token);
            requestedUrl.pathname = '/native-auth.php';
            options = { ...options, body: JSON.stringify(body) };
            argumentsList = [requestedUrl, options];
          } catch {}
        }

        const response = await OriginalFetch(...argumentsList);
        try {
          const action = requestedUrl.searchParams.get('action');
          if (response.status === 401
              && requestedUrl.origin === location.origin
              && requestedUrl.pathname === '/api.php'
              && action !== 'login'
              && action !== 'logout') {
            const requestedAccount = new Headers(options.headers || {}).get('X-CalviVia-Account')?.toLowerCase() || '';
            const primaryRequest = !requestedAccount || !sessionAddress || requestedAccount === sessionAddress;
            if (primaryRequest) beginSessionRecovery();
          }
          if (requestedMethod === 'GET' && requestedUrl.origin === location.origin && action === 'session') {
            response.clone().json().then(data => {
              sessionAuthenticated = data?.authenticated === true;
              sessionCsrf = String(data?.csrf || '');
              sessionAddress = String(data?.user?.address || '').toLowerCase();
              sessionAccountAddresses = new Set((data?.accounts || []).map(account => String(account?.address || '').toLowerCase()).filter(Boolean));
              if (sessionAuthenticated) {
                sessionRecoveryStarted = false;
                tokenLoginStarted = false;
                restoreLinkedAccounts();
              }
              else if (storedCredentialState === 'none') signalAuthReady();
              else beginSessionRecovery();
            }).catch(() => {
              sessionAuthenticated = false;
              if (storedCredentialState === 'none') signalAuthReady();
              else beginSessionRecovery();
            });
          }
          if (nativeLogin && response.ok) {
            response.clone().json().then(data => {
              if (!data?.device_token) return;
              storedDeviceToken = {
                username: String(data.user?.address || document.getElementById('loginUser')?.value || ''),
                token: String(data.device_token),
                primary: true
              };
              storedDeviceTokens = [storedDeviceToken, ...storedDeviceTokens.filter(item => item.username !== storedDeviceToken.username)];
              sessionAuthenticated = true;
              sessionCsrf = String(data.csrf || '');
              sessionAddress = storedDeviceToken.username.toLowerCase();
              sessionAccountAddresses = new Set((data.accounts || []).map(account => String(account?.address || '').toLowerCase()).filter(Boolean));
              post({ type: 'save-device-token', username: storedDeviceToken.username, token: storedDeviceToken.token, primary: true });
              restoreLinkedAccounts();
            }).catch(() => {});
          } else if (nativeLogin) {
            signalAuthReady();
          }
          if (nativeAccountAdd && response.ok) {
            response.clone().json().then(data => {
              if (!data?.device_token || !data?.account?.address) return;
              const saved = { username: String(data.account.address).toLowerCase(), token: String(data.device_token), primary: false };
              storedDeviceTokens = [...storedDeviceTokens.filter(item => item.username !== saved.username), saved];
              post({ type: 'save-device-token', username: saved.username, token: saved.token, primary: false });
            }).catch(() => {});
          }
          if (nativeAccountRemove && response.ok) {
            post({ type: 'clear-login', username: nativeAccountRemove });
            storedDeviceTokens = storedDeviceTokens.filter(item => item.username !== nativeAccountRemove);
          }
          if (requestedMethod === 'POST' && requestedUrl.origin === location.origin && action === 'logout' && response.ok) {
            storedDeviceToken = null;
            storedDeviceTokens = [];
            post({ type: 'clear-login' });
          }
        } catch {}
        return response;
      };

      window.addEventListener('calvivia-new-mail-visible', event => post({
        type: 'new-mail',
        account: String(event.detail?.address || '')
      }));
      window.addEventListener('calvivia-calendar-reminder', event => post({
        type: 'calendar-reminder',
        title: String(event.detail?.title || ''),
        start: String(event.detail?.start || ''),
        account: String(event.detail?.account || '')
      }));
      window.addEventListener('calvivia-mailbox-ready', () => post({ type: 'mailbox-ready' }));
      window.addEventListener('calvivia-mailbox-startup-error', () => signalAuthReady(true));

      const keepSessionAlive = () => {
        if (!sessionAuthenticated || sessionRecoveryStarted) return;
        fetch('/api.php?action=session', {
          credentials: 'same-origin',
          headers: { Accept: 'application/json' },
          cache: 'no-store'
        }).catch(() => {});
        for (const saved of storedDeviceTokens.filter(item => !item.primary && item.username !== sessionAddress)) {
          OriginalFetch('/api.php?action=session', {
            credentials: 'same-origin',
            headers: { Accept: 'application/json', 'X-CalviVia-Account': saved.username },
            cache: 'no-store'
          }).then(response => response.json()).then(data => {
            if (data?.authenticated !== true && sessionAuthenticated && !sessionRecoveryStarted) {
              sessionAccountAddresses.delete(saved.username);
              linkedRestoreStarted = false;
              restoreLinkedAccounts();
            }
          }).catch(() => {});
        }
      };
      window.setInterval(keepSessionAlive, 5 * 60 * 1000);
      document.addEventListener('visibilitychange', () => {
        if (!document.hidden) window.setTimeout(keepSessionAlive, 250);
      });

      const reportUnread = () => {
        const badges = [...document.querySelectorAll('.account-unread')];
        const counters = badges.length ? badges : [...document.querySelectorAll('.folder-item[data-folder="INBOX"] .count')];
        const count = counters
          .reduce((total, inbox) => total + (Number.parseInt(inbox.textContent || '0', 10) || 0), 0);
        if (count !== lastUnread) {
          lastUnread = count;
          post({ type: 'unread-count', count });
        }
      };
      const setupNativeControls = () => {
        const loginForm = document.getElementById('loginForm');
        if (loginForm && !document.getElementById('nativeRememberLogin')) {
          const submitButton = loginForm.querySelector('button[type="submit"]');
          const rememberLabel = document.createElement('label');
          rememberLabel.style.cssText = 'display:flex;flex-direction:row;align-items:center;gap:8px;font-weight:400;cursor:pointer;margin:2px 0 12px';
          rememberLabel.innerHTML = '<input id="nativeRememberLogin" type="checkbox"> 🔒 Vertrouw dit apparaat (maximaal 180 dagen)';
          submitButton?.parentNode?.insertBefore(rememberLabel, submitButton);
          const preferredUsername = __XELAMAIL_ACCOUNT__;
          const initialUsername = document.getElementById('loginUser');
          if (initialUsername && !initialUsername.value) initialUsername.value = preferredUsername;
          loginForm.addEventListener('submit', event => {
            const address = String(document.getElementById('loginUser')?.value || '').trim().toLowerCase();
            const domain = address.split('@')[1];
            let expectedHost = '';
            try { expectedHost = new URL('https://mail.' + domain).hostname; } catch {}
            if (expectedHost !== location.hostname) {
              event.preventDefault(); event.stopImmediatePropagation();
              post({ type: 'select-server', username: address }); return;
            }
            const remember = document.getElementById('nativeRememberLogin');
            const username = document.getElementById('loginUser');
            const password = document.getElementById('loginPassword');
            if (remember?.checked && username?.value && password?.value) {
              pendingLogin = true;
            } else {
              pendingLogin = false;
              post({ type: 'clear-login' });
            }
          }, true);
        }
        const downloadLink = document.querySelector('#loginView a[href*="XelaMail-Windows"], #loginView a[href*="CalviVia-Windows"]');
        if (downloadLink && !downloadLink.dataset.nativeUpdate) {
          downloadLink.dataset.nativeUpdate = 'true';
          downloadLink.textContent = 'Windows-client bijwerken';
          downloadLink.removeAttribute('download');
          downloadLink.href = '#';
          downloadLink.addEventListener('click', event => {
            event.preventDefault();
            post({ type: 'check-update' });
          });
          const version = document.createElement('span');
          version.id = 'nativeClientVersion';
          version.style.display = 'block';
          version.style.marginTop = '5px';
          version.textContent = 'Windows-client';
          downloadLink.parentNode?.append(version);
        }
        post({ type: 'request-login' });
        post({ type: 'request-client-info' });
      };
      const startObserver = () => {
        setupNativeControls();
        reportUnread();
        const observer = new MutationObserver(() => queueMicrotask(() => {
          reportUnread();
          const mailView = document.getElementById('mailView');
          if (mailView && !mailView.hidden) {
            if (pendingLogin) {
              pendingLogin = false;
              const password = document.getElementById('loginPassword');
              if (password) password.value = '';
            }
          }
        }));
        observer.observe(document.body, { subtree: true, childList: true, characterData: true, attributes: true, attributeFilter: ['hidden'] });
      };
      window.addEventListener('keydown', event => {
        if (event.key === 'F5' || (event.ctrlKey && !event.altKey && event.key.toLowerCase() === 'r')) {
          event.preventDefault();
          event.stopImmediatePropagation();
          post({ type: 'refresh', bypass_cache: event.shiftKey });
          return;
        }
        if (event.ctrlKey && !event.altKey && !event.shiftKey && event.key.toLowerCase() === 'u') {
          event.preventDefault();
          event.stopImmediatePropagation();
          post({ type: 'check-update' });
        }
      }, true);
      if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', startObserver, { once: true });
      else startObserver();
    })();
    """;

    /// <summary>
    /// Both the web view and the status panel fill the form. The panel is brought to the front, so
    /// the web view stays hidden until ShowWebContent hides the panel.
    /// </summary>
    private readonly WebView2 webView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Covers the web view with a spinner, a message and buttons during loading, session recovery
    /// and connection errors.
    /// </summary>
    private readonly Panel statusPanel = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>
    /// Shown while loading or recovering a session and hidden on errors. PositionStatusControls
    /// centres it above the middle of the panel.
    /// </summary>
    private readonly LoadingSpinner loadingSpinner = new() { Anchor = AnchorStyles.None };
    /// <summary>
    /// Fills the whole panel with its text centred. The spinner and buttons are brought to the
    /// front, so they sit on top of it.
    /// </summary>
    private readonly Label statusText = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 11F),
        ForeColor = Color.FromArgb(40, 58, 74),
        Text = "XelaMail wordt gestart…"
    };
    /// <summary>
    /// Visible only in the error state. Clicking it runs NavigateHomeAsync, which also finishes a
    /// startup that failed before InitializeAsync completed.
    /// </summary>
    private readonly Button retryButton = new()
    {
        AutoSize = true,
        Text = "Opnieuw proberen",
        Visible = false,
        Anchor = AnchorStyles.None
    };
    /// <summary>
    /// Created once by the primary window and passed to every child window, so all windows share
    /// one WebView2 user data folder. NavigateHomeAsync passes it back into InitializeAsync on a
    /// retry.
    /// </summary>
    private CoreWebView2Environment? environment;
    /// <summary>
    /// Equals the constructor's initializeOnShow flag. Only the primary window gets tray icons and
    /// the updater, handles most web messages and saves its window placement.
    /// </summary>
    private readonly bool isPrimaryWindow;
    /// <summary>
    /// Shown by ShowConnectionError only for an initialized primary window and hidden again by
    /// ShowLoading.
    /// </summary>
    private readonly Button changeAccountButton = new()
    {
        Text = "Ander account",
        Width = 130,
        Visible = false
    };
    /// <summary>
    /// Never null, because the constructor falls back to a clone of the system icon. The form owns
    /// it and disposes it in OnFormClosed.
    /// </summary>
    private readonly Icon normalWindowIcon;
    /// <summary>
    /// Loaded only for the primary window, and null if the embedded resource is missing. In that
    /// case SetUnreadIcon keeps the normal icon.
    /// </summary>
    private readonly Icon? unreadWindowIcon;
    /// <summary>
    /// Tray image for the unread state, primary window only. The tray icon falls back to the unread
    /// or normal window icon when this is null.
    /// </summary>
    private readonly Icon? unreadTrayImage;
    /// <summary>
    /// Exists only in the primary window. It is visible while there is unread mail or while a
    /// balloon is shown, so secondary windows never show tray balloons.
    /// </summary>
    private readonly NotifyIcon? unreadTrayIcon;
    /// <summary>
    /// Null in secondary windows and in offline preview mode. CheckForUpdatesAsync returns at once
    /// when it is null.
    /// </summary>
    private readonly ClientUpdater? clientUpdater;
    /// <summary>
    /// Set as the last step of InitializeAsync. It makes repeated initialization a no-op, decides
    /// whether a refresh can reload the page, and gates the change-account button.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// NetworkChange is a static event, so the subscription must be removed in OnFormClosed or the
    /// static event would keep a reference to the closed form.
    /// </summary>
    private bool networkEventsSubscribed;
    /// <summary>
    /// Stops a second check from starting, for example when Ctrl+U is pressed during the delayed
    /// automatic check after startup.
    /// </summary>
    private bool updateCheckInProgress;
    /// <summary>
    /// Set just before Close is called from code, so OnFormClosing lets the window close instead of
    /// asking the page again.
    /// </summary>
    private bool allowSecondaryClose;
    /// <summary>
    /// True while RequestSecondaryWindowCloseAsync waits for the page's answer, so repeated close
    /// clicks do not start a second request.
    /// </summary>
    private bool secondaryCloseCheckPending;
    /// <summary>
    /// Time of the last new-mail sound and balloon. Messages that arrive within 750 ms of it only
    /// update the icon.
    /// </summary>
    private DateTime lastNewMailSound = DateTime.MinValue;
    /// <summary>
    /// Last window state other than Minimized, recorded on every Resize. It defaults to Normal, the
    /// enum's zero value. ShowMainWindow uses it to restore the window, and OnFormClosing uses it
    /// to save the maximized flag.
    /// </summary>
    private FormWindowState lastVisibleWindowState;

    /// <summary>
    /// An address of null makes the constructor fall back on remembered data. Child windows pass
    /// the parent's address, so they check URLs against the same host.
    /// </summary>
    internal WebmailForm(bool initializeOnShow, string? address = null)
    {
        isPrimaryWindow = initializeOnShow;
        // Fallback order is the explicit argument, the saved server address, then the username of
        // the stored device token. If all of them are missing the address stays empty, and the
        // primary window asks for one in its Shown handler.
        accountAddress = address ?? MailServerAddress.Load() ?? WindowsCredentialStore.LoadDeviceToken()?.Username ?? "";
        // The host is derived only when an address is known. Otherwise AllowedHost stays empty
        // until the dialog in the Shown handler sets it.
        if (accountAddress.Length > 0) AllowedHost = MailServerAddress.HostFor(accountAddress);
        // ExtractAssociatedIcon can return null. The fallback is a clone, so disposing
        // normalWindowIcon in OnFormClosed never disposes the shared system icon.
        normalWindowIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? (Icon)SystemIcons.Application.Clone();
        // Tray icons, the updater and their handlers exist only in the primary window.
        if (isPrimaryWindow)
        {
            unreadWindowIcon = LoadEmbeddedIcon("CalviVia.Windows.calvivia-unread.ico");
            unreadTrayImage = LoadEmbeddedIcon("CalviVia.Windows.calvivia-tray.ico");
            unreadTrayIcon = new NotifyIcon
            {
                Icon = unreadTrayImage ?? unreadWindowIcon ?? normalWindowIcon,
                Text = "XelaMail - ongelezen e-mail",
                Visible = false
            };
            // Both clicking the tray icon and clicking its balloon bring the main window back from
            // minimized or hidden.
            unreadTrayIcon.Click += (_, _) => ShowMainWindow();
            unreadTrayIcon.BalloonTipClicked += (_, _) => ShowMainWindow();
            // In offline preview mode no updater is created, so update checks and Ctrl+U do
            // nothing.
            if (!ClientMode.OfflinePreview) clientUpdater = new ClientUpdater();
        }

        Text = "XelaMail";
        MinimumSize = new Size(720, 480);
        // Only the primary window restores saved placement. Child windows get their bounds from
        // ChildWindowBounds.
        var savedWindowState = isPrimaryWindow ? WindowStateStore.Load() : null;
        if (savedWindowState is not null)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(
                savedWindowState.X, savedWindowState.Y,
                savedWindowState.Width, savedWindowState.Height);
            // The saved bounds are the normal-state rectangle from OnFormClosing, so a maximized
            // window still returns to that size when restored.
            WindowState = savedWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            lastVisibleWindowState = WindowState;
        }
        else
        {
            // No saved placement: centre the window and size it from InitialWindowSize.
            StartPosition = FormStartPosition.CenterScreen;
            Size = InitialWindowSize();
        }
        BackColor = Color.White;
        Icon = normalWindowIcon;
        // The change-account button is clicked from the error panel. It opens a modal dialog
        // prefilled with the current address and passes the entered text to SwitchServerAsync,
        // which validates it.
        statusPanel.Controls.Add(changeAccountButton);
        changeAccountButton.Click += async (_, _) =>
        {
            using var chooser = new Form { Text = "Ander XelaMail-account", Width = 420, Height = 165, StartPosition = FormStartPosition.CenterParent };
            var address = new TextBox { Left = 20, Top = 20, Width = 360, Text = accountAddress };
            var ok = new Button { Text = "Verbinden", Left = 270, Top = 60, Width = 110, DialogResult = DialogResult.OK };
            chooser.Controls.Add(address); chooser.Controls.Add(ok); chooser.AcceptButton = ok;
            // A cancelled dialog changes nothing. SwitchServerAsync catches its own errors, so
            // awaiting it here does not throw.
            if (chooser.ShowDialog(this) == DialogResult.OK) await SwitchServerAsync(address.Text);
        };
        // Controls are added before the form's own layout, and statusPanel is brought to the front
        // last so it covers the web view at startup.
        statusPanel.Controls.Add(retryButton);
        statusPanel.Controls.Add(statusText);
        statusPanel.Controls.Add(loadingSpinner);
        Controls.Add(statusPanel);
        Controls.Add(webView);
        statusPanel.BringToFront();
        // Retry runs NavigateHomeAsync, which initializes first if the earlier attempt failed
        // before InitializeAsync completed.
        retryButton.Click += async (_, _) => await NavigateHomeAsync();
        statusPanel.Resize += (_, _) => PositionStatusControls();
        // Minimizing is not recorded, so lastVisibleWindowState always holds Normal or Maximized.
        Resize += (_, _) =>
        {
            if (WindowState != FormWindowState.Minimized) lastVisibleWindowState = WindowState;
        };

        // Only the primary window initializes itself. OnNewWindowRequested initializes child
        // windows itself so it can pass the shared environment.
        if (initializeOnShow)
        {
            Shown += async (_, _) =>
            {
                try
                {
                    // No remembered address: a modal dialog must produce a valid one before
                    // anything is loaded.
                    if (accountAddress.Length == 0)
                    {
                        using var chooser = new Form { Text = "Aanmelden bij XelaMail", Width = 420, Height = 180, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
                        var input = new TextBox { Left = 20, Top = 45, Width = 360 };
                        var ok = new Button { Text = "Verbinden", Left = 270, Top = 85, Width = 110 };
                        chooser.Controls.Add(new Label { Text = "Je volledige e-mailadres", Left = 20, Top = 18, Width = 360 });
                        chooser.Controls.Add(input); chooser.Controls.Add(ok); chooser.AcceptButton = ok;
                        // HostFor validates the input. On ArgumentException the message is shown
                        // and DialogResult stays unset, so the dialog stays open for another try.
                        // The address is stored trimmed and lowercased only after the host is
                        // accepted.
                        ok.Click += (_, _) => {
                            try { AllowedHost = MailServerAddress.HostFor(input.Text); accountAddress = input.Text.Trim().ToLowerInvariant(); chooser.DialogResult = DialogResult.OK; }
                            catch (ArgumentException exception) { MessageBox.Show(chooser, exception.Message, "XelaMail"); }
                        };
                        // Cancelling the first address dialog closes the primary window instead of
                        // loading without a host.
                        if (chooser.ShowDialog(this) != DialogResult.OK) { Close(); return; }
                    }
                    // Both calls run before the first navigation, so credential-store calls
                    // triggered by the page's first messages come after UseHost.
                    MailServerAddress.Save(accountAddress); WindowsCredentialStore.UseHost(AllowedHost);
                    // InitializeAsync must finish before Source is set, because the bridge script
                    // only runs on documents created after it is registered.
                    await InitializeAsync();
                    webView.Source = new Uri(HomeUrl);
                    // Started without awaiting. The automatic check first waits 1.5 seconds and
                    // reports nothing unless an update is found.
                    _ = CheckForUpdatesAsync(false);
                }
                catch (Exception exception)
                {
                    // Any startup failure, including a missing WebView2 runtime, ends on the error
                    // panel with a retry button instead of an exception.
                    ShowConnectionError("De XelaMail-client kon niet worden gestart.\n"
                        + FriendlyStartupError(exception));
                }
            };
        }
    }

    /// <summary>
    /// Takes 88 percent of the primary work area, at least 720x480 and never more than the work
    /// area. For example, 1920x1040 gives 1689x915, and with no primary screen the 1440x900
    /// fallback gives 1267x792.
    /// </summary>
    private static Size InitialWindowSize()
    {
        var workArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1440, 900);
        return new Size(
            Math.Min(workArea.Width, Math.Max(720, (int)(workArea.Width * 0.88))),
            Math.Min(workArea.Height, Math.Max(480, (int)(workArea.Height * 0.88))));
    }

    /// <summary>
    /// Size for a popup window. Width is 72 percent of the work area clamped to 820..1040, and
    /// height is 78 percent clamped to 600..820. Both are capped at the work area minus 48 unless
    /// that falls below the minimum size. The window is centred on this form and pushed back inside
    /// the work area.
    /// </summary>
    private Rectangle ChildWindowBounds()
    {
        var workArea = Screen.FromControl(this).WorkingArea;
        // A minimized form or one lying outside the work area has no useful bounds, so the window
        // is centred on the work area instead.
        var owner = WindowState == FormWindowState.Minimized ? workArea : Bounds;
        if (!workArea.IntersectsWith(owner)) owner = workArea;
        var maximumWidth = Math.Max(MinimumSize.Width, workArea.Width - 48);
        var maximumHeight = Math.Max(MinimumSize.Height, workArea.Height - 48);
        var width = Math.Min(1040, Math.Max(820, (int)Math.Round(workArea.Width * 0.72)));
        var height = Math.Min(820, Math.Max(600, (int)Math.Round(workArea.Height * 0.78)));
        width = Math.Min(width, maximumWidth);
        height = Math.Min(height, maximumHeight);
        // Example: on a 1920x1040 work area the size is 1040x811. With an owner at (115,62) sized
        // 1689x915, left is 115+(1689-1040)/2=439 and top is 62+(915-811)/2=114.
        var left = owner.Left + (owner.Width - width) / 2;
        var top = owner.Top + (owner.Height - height) / 2;
        left = Math.Clamp(left, workArea.Left, workArea.Right - width);
        top = Math.Clamp(top, workArea.Top, workArea.Bottom - height);
        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Idempotent. An environment passed in is used as is, otherwise one is created in a
    /// LocalApplicationData subfolder that offline preview keeps apart. The order matters: the core
    /// must exist before ConfigureBrowser attaches handlers, and the bridge must be registered
    /// before the caller navigates.
    /// </summary>
    internal async Task InitializeAsync(CoreWebView2Environment? sharedEnvironment = null)
    {
        if (initialized)
        {
            return;
        }

        environment = sharedEnvironment ?? await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalviVia", ClientMode.OfflinePreview ? "WebView2-OfflinePreview" : "WebView2"));
        await webView.EnsureCoreWebView2Async(environment);
        // Only the primary window with an offline profile clears the profile's service worker
        // registrations, and it does so before any page is loaded.
        if (isPrimaryWindow && OfflineProfile.Enabled)
            await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.ServiceWorkers);
        ConfigureBrowser(webView.CoreWebView2);
        // LocalShell is not stored. It gets AllowedHost and accountAddress through lambdas, so it
        // sees later server switches.
        if (OfflineProfile.Enabled)
            new LocalShell(webView.CoreWebView2, () => AllowedHost, () => accountAddress);
        attachmentDrag = new AttachmentDragController(this, webView.CoreWebView2, () => AllowedHost, () => accountAddress);
        // The returned id lets SwitchServerAsync remove this script later. BridgeForAccount writes
        // in the current origin and address, so the script must be rebuilt whenever they change.
        nativeScriptId = await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeForAccount());
        initialized = true;
        // Subscribed only after the core exists, because the handler posts messages through it.
        // OnFormClosed removes the subscription.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        networkEventsSubscribed = true;
    }

    /// <summary>
    /// Locks the browser down to the webmail use. All permission prompts are denied, certificate
    /// errors cancel the request, frames are limited to the allowed host, and external URI schemes
    /// never launch. Password autosave, autofill and DevTools are off, and browser shortcuts are
    /// off, so refresh and update arrive through ProcessCmdKey or the bridge's keydown handler.
    /// </summary>
    private void ConfigureBrowser(CoreWebView2 core)
    {
        var settings = core.Settings;
        // Appends a client marker to the default user agent instead of replacing it, so the site
        // still sees the normal browser string.
        settings.UserAgent += " XelaMailWindows/2.0";
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDefaultContextMenusEnabled = true;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsWebMessageEnabled = true;
        // Every permission request (camera, notifications, location and so on) is answered with
        // Deny without showing a prompt.
        core.PermissionRequested += (_, args) =>
        {
            args.State = CoreWebView2PermissionState.Deny;
            args.Handled = true;
        };
        // A certificate error cancels the request instead of letting the page continue.
        core.ServerCertificateErrorDetected += (_, args) =>
        {
            args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        };
        core.FrameNavigationStarting += (_, args) =>
        {
            // Subframes may only load the allowed host or the blank and srcdoc documents that
            // pages use for inline frames.
            if (!IsAllowedWebmailUri(args.Uri) && args.Uri is not "about:blank" and not "about:srcdoc")
            {
                args.Cancel = true;
            }
        };
        core.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = true;
        settings.IsPinchZoomEnabled = true;
        // With the built-in error page off, failed navigations show this form's own error panel
        // from OnNavigationCompleted.
        settings.IsBuiltInErrorPageEnabled = false;

        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WindowCloseRequested += OnWindowCloseRequested;
        core.DownloadStarting += OnDownloadStarting;
        core.WebMessageReceived += OnWebMessageReceived;
        core.ContextMenuRequested += OnContextMenuRequested;
        // Keeps the window title fixed whatever the page sets as its title.
        core.DocumentTitleChanged += (_, _) => Text = "XelaMail";
    }

    /// <summary>
    /// The default menu appears only on editable targets such as text fields. Elsewhere Handled is
    /// set without adding items, so no menu appears.
    /// </summary>
    private static void OnContextMenuRequested(
        object? sender,
        CoreWebView2ContextMenuRequestedEventArgs args)
    {
        if (!args.ContextMenuTarget.IsEditable)
        {
            args.Handled = true;
        }
    }

    /// <summary>
    /// Raised by window.close() in the page. Secondary windows close on the UI thread with
    /// allowSecondaryClose set so OnFormClosing does not cancel. The primary window ignores it.
    /// </summary>
    private void OnWindowCloseRequested(object? sender, object args)
    {
        if (isPrimaryWindow || IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            allowSecondaryClose = true;
            Close();
        }));
    }

    /// <summary>
    /// F5 and Ctrl+R reload the page, and adding Shift clears the cache first. For example,
    /// Ctrl+Shift+R has the Shift bit set, so bypassCache is true. Ctrl+U checks for updates only
    /// in the primary window. Returning true stops further handling of the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData is Keys.F5 or (Keys.Control | Keys.R) or (Keys.Control | Keys.Shift | Keys.R))
        {
            _ = RefreshCurrentPageAsync((keyData & Keys.Shift) == Keys.Shift);
            return true;
        }

        if (keyData == (Keys.Control | Keys.U) && isPrimaryWindow)
        {
            _ = CheckForUpdatesAsync(manual: true);
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Before initialization there is nothing to reload, so it retries the whole start instead.
    /// With bypassCache it first clears the browser cache through the DevTools protocol method
    /// Network.clearBrowserCache.
    /// </summary>
    private async Task RefreshCurrentPageAsync(bool bypassCache = false)
    {
        if (!initialized || webView.CoreWebView2 is null)
        {
            await NavigateHomeAsync();
            return;
        }

        if (bypassCache)
        {
            try
            {
                await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Network.clearBrowserCache", "{}");
            }
            catch (Exception)
            {
                // Normaal opnieuw laden blijft mogelijk als Windows de
                // clear-cache endpoint weigert.
            }
        }

        // Reload keeps the current URL, which may be a message or compose page and not the home
        // page.
        webView.CoreWebView2.Reload();
    }

    /// <summary>
    /// Entry point for the bridge's messages. A message is dropped unless it comes from an accepted
    /// page, is at most 32768 characters and parses as an object with a string "type" and no
    /// repeated property names. Network-state, close and attachment-drag messages work in every
    /// window, and the rest only in the primary window.
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!IsTrustedWebMessageSource(args.Source) || args.WebMessageAsJson.Length > 32_768)
        {
            return;
        }

        try
        {
            // MaxDepth 8 makes deeper nesting fail parsing with a JsonException, which the empty
            // catch below ignores.
            using var document = JsonDocument.Parse(args.WebMessageAsJson, new() { MaxDepth = 8 });
            var root = document.RootElement;
            // Het bericht is uitsluitend vrije browsertekst en mag geen
            // gedupliceerde velden kunnen maskeren.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var messageType)
                || messageType.ValueKind != JsonValueKind.String
                || root.EnumerateObject().GroupBy(p => p.Name).Any(g => g.Count() > 1))
            {
                return;
            }
            var type = messageType.GetString();
            if (type is "request-network-state")
            {
                // Answered in every window, since each page is told about connectivity changes.
                SendNetworkAvailabilityToWebApp();
                return;
            }
            if (type is "close-window" or "compose-window-close")
            {
                // Only a secondary window closes itself. The flag set first keeps OnFormClosing
                // from asking the page again.
                if (!isPrimaryWindow && !IsDisposed)
                    BeginInvoke(new Action(() => { allowSecondaryClose = true; Close(); }));
                return;
            }
            if (type is "attachment-drag-prepare" or "attachment-drag-start" or "attachment-drag-clear")
            {
                // The whole message element goes to the drag controller, which reads its own
                // fields.
                attachmentDrag?.Handle(root);
                return;
            }
            // Everything below touches shared state such as credentials, the tray or updates, so
            // popup windows may not trigger it.
            if (!isPrimaryWindow)
            {
                return;
            }
            if (type == "select-server")
            {
                // GetProperty throws when "username" is missing, and GetString throws when it is
                // not a string. Either exception ends in the general catch, which shows the web
                // content and a warning box.
                var address = root.GetProperty("username").GetString() ?? "";
                _ = SwitchServerAsync(address);
            }
            else if (type == "unread-count")
            {
                // A missing count, or one that is not a whole Int32 such as 3.5 or 1e12, counts as
                // 0, and a negative count is clamped to 0. A count sent as a string makes
                // TryGetInt32 throw and reaches the general catch.
                var count = root.TryGetProperty("count", out var value)
                            && value.TryGetInt32(out var number)
                    ? Math.Max(0, number)
                    : 0;
                SetUnreadIcon(count > 0);
            }
            else if (type == "new-mail")
            {
                // The icon is switched on for every message. Only the sound and balloon are
                // limited to one per 750 ms.
                SetUnreadIcon(true);
                if (DateTime.UtcNow - lastNewMailSound > TimeSpan.FromMilliseconds(750))
                {
                    lastNewMailSound = DateTime.UtcNow;
                    NativeNotifications.PlayNewMailSound();
                    // A JSON null account gives null here, and the balloon then uses its text
                    // without an account.
                    string? account = root.TryGetProperty("account", out var value)
                        ? value.GetString() : null;
                    ShowNewMailNotification(account);
                }
            }
            else if (type == "calendar-reminder")
            {
                string? title = root.TryGetProperty("title", out var value)
                    ? value.GetString() : null;
                string? start = root.TryGetProperty("start", out var startValue)
                    ? startValue.GetString() : null;
                ShowCalendarReminder(title, start);
            }
            else if (type == "check-update")
            {
                _ = CheckForUpdatesAsync(manual: true);
            }
            else if (type == "refresh")
            {
                // Only the literal JSON true clears the cache. Any other value, or a missing
                // field, is a plain reload.
                var bypassCache = root.TryGetProperty("bypass_cache", out var value)
                    && value.ValueKind == JsonValueKind.True;
                _ = RefreshCurrentPageAsync(bypassCache);
            }
            else if (type == "request-login")
            {
                SendStoredLoginToWebApp();
            }
            else if (type == "request-client-info")
            {
                SendClientInfoToWebApp();
            }
            else if (type == "open-external")
            {
                string? target = root.TryGetProperty("url", out var value)
                    ? value.GetString() : null;
                // Only the two fixed OAuth sign-in hosts over HTTPS are opened, and
                // OpenInDefaultApplication then checks the URL against its own policy as well.
                if (IsAllowedOAuthUrl(target))
                    OpenInDefaultApplication(target!);
            }
            else if (type == "save-device-token")
            {
                SaveDeviceTokenFromWebApp(root);
            }
            else if (type == "clear-login")
            {
                // With a username only that account's token is removed. Without one, all stored
                // logins are cleared, which the bridge requests after logout or when "remember" is
                // unchecked on submit.
                var username = root.TryGetProperty("username", out var value)
                    ? (value.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                    : string.Empty;
                if (username.Length > 0) WindowsCredentialStore.ClearDeviceToken(username);
                else WindowsCredentialStore.Clear();
            }
            else if (type == "auth-ready")
            {
                // Decides when to uncover the page. A forced report always shows it. A login-view
                // report while a primary token is stored is ignored, because the bridge is still
                // attempting token login and will send mailbox-ready or a forced report. For
                // example, an expired session with a stored token keeps the spinner up until the
                // token login finishes.
                var view = root.TryGetProperty("view", out var value)
                    ? value.GetString() : null;
                if (root.TryGetProperty("force", out var forced)
                    && forced.ValueKind == JsonValueKind.True)
                {
                    ShowWebContent();
                    return;
                }
                if (view == "login" && WindowsCredentialStore.LoadDeviceTokens()
                    .Any(item => item.IsPrimary))
                {
                    return;
                }
                ShowWebContent();
            }
            else if (type == "session-recovering")
            {
                // Sent by the bridge when an API call on the primary account returned 401 and a
                // stored token is being used to sign in again.
                ShowSessionRecovery();
            }
            else if (type == "mailbox-ready")
            {
                ShowWebContent();
            }
        }
        catch (JsonException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure, such as a rejected token in SaveDeviceTokenFromWebApp, first
            // uncovers the page so the user is not stuck behind the spinner, then shows the
            // exception message.
            ShowWebContent();
            MessageBox.Show(this, exception.Message, "XelaMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private bool IsTrustedWebMessageSource(string? source)
    {
        if (!IsAllowedWebmailUri(source)
            || new Uri(source!).AbsolutePath is not ("/" or "/index.php" or "/message.php" or "/attachment.php"))
        {
            return false;
        }

        return webView.CoreWebView2 is not null
               && IsAllowedWebmailUri(webView.CoreWebView2.Source);
    }

    /// <summary>
    /// NetworkChange raises this on a background thread, so the work is marshalled to the UI
    /// thread. BeginInvoke throws InvalidOperationException if the handle is destroyed between the
    /// check and the call.
    /// </summary>
    private void OnNetworkAvailabilityChanged(
        object? sender,
        NetworkAvailabilityEventArgs args)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(SendNetworkAvailabilityToWebApp)); }
        catch (InvalidOperationException) { /* Het formulier sluit. */ }
    }

    /// <summary>
    /// Posts the current availability only while the shown page passes the same check that incoming
    /// messages must pass.
    /// </summary>
    private void SendNetworkAvailabilityToWebApp()
    {
        if (IsDisposed || webView.CoreWebView2 is null
            || !IsTrustedWebMessageSource(webView.CoreWebView2.Source))
            return;
        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new {
            type = "network-state",
            available = NetworkInterface.GetIsNetworkAvailable()
        }));
    }

    private bool IsAllowedWebmailUri(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && uri.Host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase)
               && uri.Port == 443
               && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Replies to the bridge's request-login message. When tokens exist, every username, token and
    /// primary flag is sent, and the bridge tries the primary one first. With none, legacy data is
    /// cleared and found=false tells the bridge there are no stored credentials, so it can report
    /// auth-ready.
    /// </summary>
    private void SendStoredLoginToWebApp()
    {
        if (webView.CoreWebView2 is null || !IsAllowedWebmailUri(webView.CoreWebView2.Source)) return;
        var tokens = WindowsCredentialStore.LoadDeviceTokens();
        if (tokens.Count > 0)
        {
            var message = JsonSerializer.Serialize(new
            {
                type = "stored-device-tokens",
                tokens = tokens.Select(item => new
                {
                    username = item.Username,
                    token = item.Token,
                    primary = item.IsPrimary
                })
            });
            webView.CoreWebView2.PostWebMessageAsJson(message);
            return;
        }
        WindowsCredentialStore.ClearLegacyLogin();
        var empty = JsonSerializer.Serialize(new { type = "stored-login", found = false });
        webView.CoreWebView2.PostWebMessageAsJson(empty);
    }

    /// <summary>
    /// Usernames are trimmed and lowercased and must be 3 to 320 characters long and contain '@'.
    /// After saving, the token is read back and compared exactly. A mismatch removes the entry and
    /// throws, so only a token that can be read back stays stored. On success legacy data is
    /// cleared and device-token-saved lets the bridge reload after a token login.
    /// </summary>
    private void SaveDeviceTokenFromWebApp(JsonElement message)
    {
        var username = message.TryGetProperty("username", out var usernameValue)
            ? (usernameValue.GetString() ?? string.Empty).Trim().ToLowerInvariant()
            : string.Empty;
        var token = message.TryGetProperty("token", out var tokenValue)
            ? tokenValue.GetString() ?? string.Empty
            : string.Empty;
        var primary = message.TryGetProperty("primary", out var primaryValue)
            && primaryValue.ValueKind == JsonValueKind.True;
        // Failures throw InvalidDataException, which the general catch in OnWebMessageReceived
        // shows as a warning.
        if (username.Length is < 3 or > 320 || !username.Contains('@')
            || !WindowsCredentialStore.IsValidDeviceToken(token))
            throw new InvalidDataException("Het apparaattoken kon niet veilig worden onthouden.");
        WindowsCredentialStore.SaveDeviceToken(username, token, primary);
        var saved = WindowsCredentialStore.LoadDeviceTokens()
            .FirstOrDefault(item => string.Equals(
                item.Username, username, StringComparison.OrdinalIgnoreCase));
        if (saved is null || !string.Equals(saved.Token, token, StringComparison.Ordinal))
        {
            WindowsCredentialStore.ClearDeviceToken(username);
            throw new InvalidDataException(
                "Windows Referentiebeheer kon het apparaattoken niet betrouwbaar bewaren.");
        }
        WindowsCredentialStore.ClearLegacyLogin();
        // The bridge reloads the page on this reply only if it was waiting to finish a token
        // login, so tokens saved for linked accounts cause no reload.
        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "device-token-saved" }));
    }

    /// <summary>
    /// Version is formatted with three parts, for example 2.1.0, for the label the bridge places
    /// under the update link. The UI language is sent as well.
    /// </summary>
    private void SendClientInfoToWebApp()
    {
        var message = JsonSerializer.Serialize(new
        {
            type = "client-info",
            version = ClientUpdater.CurrentVersion.ToString(3),
            language = CultureInfo.CurrentUICulture.Name
        });
        webView.CoreWebView2.PostWebMessageAsJson(message);
    }

    /// <summary>
    /// The window icon is assigned only when it actually changes, and the tray icon's visibility
    /// follows the unread state.
    /// </summary>
    private void SetUnreadIcon(bool hasUnread)
    {
        var requestedIcon = hasUnread && unreadWindowIcon is not null
            ? unreadWindowIcon
            : normalWindowIcon;
        if (!ReferenceEquals(Icon, requestedIcon))
        {
            Icon = requestedIcon;
        }

        if (unreadTrayIcon is not null)
        {
            unreadTrayIcon.Visible = hasUnread;
        }
    }

    private void ShowNewMailNotification(string? account)
    {
        if (unreadTrayIcon is null)
        {
            return;
        }

        string safeAccount = new(
            (account ?? string.Empty)
                .Where(character => !char.IsControl(character))
                .Take(120)
                .ToArray());
        unreadTrayIcon.BalloonTipTitle = "Nieuwe e-mail";
        unreadTrayIcon.BalloonTipText = string.IsNullOrWhiteSpace(safeAccount)
            ? "Er is een nieuw bericht binnengekomen."
            : $"Er is een nieuw bericht binnengekomen voor {safeAccount.Trim()}.";
        unreadTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
        // Showing a balloon needs a visible tray icon, so the icon is made visible even if the
        // unread count is zero.
        unreadTrayIcon.Visible = true;
        unreadTrayIcon.ShowBalloonTip(5_000);
    }

    /// <summary>
    /// Title and start time are cleaned like account names but cut to 100 and 80 characters, with
    /// fallback texts when either is blank. The balloon stays up for 10 seconds, twice as long as
    /// the new-mail one.
    /// </summary>
    private void ShowCalendarReminder(string? title, string? start)
    {
        if (unreadTrayIcon is null) return;
        string safeTitle = SafeReminderText(title, 100).Trim();
        string safeStart = SafeReminderText(start, 80).Trim();
        unreadTrayIcon.BalloonTipTitle = string.IsNullOrWhiteSpace(safeTitle)
            ? "Agenda-herinnering" : safeTitle;
        unreadTrayIcon.BalloonTipText = string.IsNullOrWhiteSpace(safeStart)
            ? "Een afspraak begint binnenkort."
            : $"Begint: {safeStart}";
        unreadTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
        unreadTrayIcon.Visible = true;
        unreadTrayIcon.ShowBalloonTip(10_000);
    }

    /// <summary>
    /// Removes control characters first and then takes at most maximum characters, so removed
    /// characters do not use up the limit. For example, "ab\tcd" with maximum 3 gives "abc".
    /// </summary>
    internal static string SafeReminderText(string? value, int maximum)
    {
        return new string(
            (value ?? string.Empty)
                .Where(character => !char.IsControl(character))
                .Take(maximum)
                .ToArray());
    }

    /// <summary>
    /// Restores to the last non-minimized state, or to Normal when none was recorded, then shows,
    /// activates and raises the window.
    /// </summary>
    private void ShowMainWindow()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = lastVisibleWindowState == FormWindowState.Minimized
                ? FormWindowState.Normal
                : lastVisibleWindowState;
        }
        Show();
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Entry point for bringing this window forward when another launch of the program hands over
    /// to it.
    /// </summary>
    internal void ActivateFromSecondaryInstance()
    {
        ShowMainWindow();
    }

    /// <summary>
    /// Returns null when the resource is not in the assembly, and callers then fall back to another
    /// icon.
    /// </summary>
    private static Icon? LoadEmbeddedIcon(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        return stream is null ? null : new Icon(stream);
    }

    /// <summary>
    /// The automatic check (manual false) waits 1.5 seconds and stays silent unless an update is
    /// found. A manual check also reports that no update is available. Once the user accepts an
    /// update, reportResult becomes true, so a cancellation or error is reported either way. A
    /// prepared update launches the installer and exits the application.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (!isPrimaryWindow || clientUpdater is null || updateCheckInProgress || IsDisposed)
        {
            return;
        }

        updateCheckInProgress = true;
        bool reportResult = manual;
        try
        {
            if (!manual)
            {
                await Task.Delay(1500);
            }

            // A null manifest is treated as no update available.
            var manifest = await clientUpdater.CheckAsync();
            if (manifest is null)
            {
                if (manual)
                {
                    MessageBox.Show(this, "XelaMail is bijgewerkt.\nJe gebruikt versie "
                        + ClientUpdater.CurrentVersion.ToString(3) + ".",
                        "XelaMail bijwerken", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            var answer = MessageBox.Show(
                this,
                $"XelaMail {manifest.Version} is beschikbaar.\n\n"
                + "Wil je deze versie nu downloaden en installeren? De client start daarna automatisch opnieuw.",
                "Nieuwe XelaMail-versie",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            // From here on the user has chosen to update, so failures must be reported even for an
            // automatic check.
            reportResult = true;
            using var progressDialog = new UpdateProgressDialog();
            progressDialog.Show(this);
            // The form is disabled during the download so nothing else can be started. The finally
            // block re-enables it and closes the progress dialog, whether the download succeeds,
            // is cancelled or fails.
            Enabled = false;
            PreparedClientUpdate preparedUpdate;
            try
            {
                preparedUpdate = await clientUpdater.DownloadAndPrepareAsync(
                    manifest, progressDialog, progressDialog.CancellationToken);
            }
            finally
            {
                Enabled = true;
                progressDialog.Complete();
                Activate();
            }

            // Runs only after preparation succeeded. The application exits so the installer can
            // replace the running files.
            ClientUpdater.LaunchInstaller(preparedUpdate);
            Application.Exit();
        }
        catch (OperationCanceledException)
        {
            if (reportResult)
            {
                MessageBox.Show(
                    this,
                    "De update is geannuleerd. De bestaande versie is niet gewijzigd.",
                    "XelaMail bijwerken",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception exception)
        {
            if (reportResult)
            {
                MessageBox.Show(
                    this,
                    "De update kon niet worden uitgevoerd. De bestaande versie is niet gewijzigd.\n\n"
                    + exception.Message,
                    "XelaMail bijwerken",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Cleared on every path, including early returns, so a later check can run.
            updateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Top-level navigation within the allowed host shows the loading panel. Anything else is
    /// cancelled and, only if the user started it, handed to the default application.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (IsAllowedInternalUrl(args.Uri))
        {
            ShowLoading();
            return;
        }

        args.Cancel = true;
        if (args.IsUserInitiated)
        {
            OpenInDefaultApplication(args.Uri);
        }
    }

    private void OnNavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        // Success in the primary window leaves the panel up. Secondary windows have no login step,
        // so they show content right away.
        if (args.IsSuccess)
        {
            // De login-eigenaar rapporteert pas na een succesvolle
            // apparaattoken-aanmelding terug. Zo verschijnt het login-veld
            // alleen wanneer automatische aanmelden echt niet lukt.
            if (!isPrimaryWindow)
            {
                ShowWebContent();
            }
            return;
        }

        // Any failed navigation shows the error panel with a retry button instead of a browser
        // error page.
        ShowConnectionError(
            "XelaMail kon de mailserver niet bereiken.\nControleer de internetverbinding en probeer het opnieuw.");
    }

    /// <summary>
    /// Popups for the allowed host open in a new secondary window that shares this window's account
    /// and environment. Other targets are refused and, if the user started them, opened externally.
    /// The deferral keeps WebView2 waiting until the child's core exists and is set as NewWindow.
    /// </summary>
    private async void OnNewWindowRequested(
        object? sender,
        CoreWebView2NewWindowRequestedEventArgs args)
    {
        if (!IsAllowedInternalUrl(args.Uri))
        {
            args.Handled = true;
            if (args.IsUserInitiated)
            {
                OpenInDefaultApplication(args.Uri);
            }
            return;
        }

        var deferral = args.GetDeferral();
        WebmailForm? child = null;
        try
        {
            var bounds = ChildWindowBounds();
            // Created with initializeOnShow false so it does not initialize itself, and placed
            // manually at the computed bounds.
            child = new WebmailForm(initializeOnShow: false, accountAddress)
            {
                StartPosition = FormStartPosition.Manual,
                Bounds = bounds
            };
            // The child is shown before InitializeAsync, so its WebView2 control has a window
            // handle to attach to.
            child.Show();
            child.Activate();
            child.Bounds = bounds;
            await child.InitializeAsync(environment);
            args.NewWindow = child.webView.CoreWebView2;
            args.Handled = true;
        }
        catch (Exception exception)
        {
            // Handled is set even on failure, so WebView2 does not open its own popup window, and
            // the half-built child is closed.
            args.Handled = true;
            child?.Close();
            MessageBox.Show(this, FriendlyStartupError(exception), "XelaMail",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Always completed, otherwise the page's window.open call would never get an answer.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Downloads are accepted only from the allowed host or as local exports. Attachments of
    /// allowed types are downloaded into a temporary folder and opened when complete. Everything
    /// else goes through a Save dialog shown after the event returns.
    /// </summary>
    private void OnDownloadStarting(
        object? sender,
        CoreWebView2DownloadStartingEventArgs args)
    {
        if (!IsAllowedWebmailUri(args.DownloadOperation.Uri)
            && !WebmailSecurityPolicy.IsLocalExport(
                args.DownloadOperation.Uri, webView.CoreWebView2?.Source, AllowedHost))
        {
            args.Cancel = true;
            return;
        }

        // Downloads without a usable file name are given the name "download".
        string suggestedName = Path.GetFileName(args.ResultFilePath);
        if (string.IsNullOrWhiteSpace(suggestedName))
        {
            suggestedName = "download";
        }

        if (ShouldOpenAttachment(args.DownloadOperation.Uri) && CanAutoOpenAttachment(suggestedName))
        {
            try
            {
                // A fresh folder per download stops two attachments with the same name from
                // overwriting each other.
                var directory = Path.Combine(
                    Path.GetTempPath(), "XelaMail", "Attachments", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                var temporaryPath = Path.Combine(directory, SafeDownloadFileName(suggestedName));
                var operation = args.DownloadOperation;
                EventHandler<object>? stateChanged = null;
                // The handler removes itself once the state leaves InProgress, whether the
                // download completed or was interrupted, and opens the file only on completion. It
                // is declared as null first so the lambda can refer to itself.
                stateChanged = (_, _) =>
                {
                    if (operation.State == CoreWebView2DownloadState.InProgress) return;
                    operation.StateChanged -= stateChanged;
                    if (operation.State != CoreWebView2DownloadState.Completed || IsDisposed) return;
                    try
                    {
                        BeginInvoke(new Action(() => OpenDownloadedAttachment(
                            temporaryPath, operation.Uri)));
                    }
                    catch (InvalidOperationException)
                    {
                        // Het formulier is al gesloten.
                    }
                };
                operation.StateChanged += stateChanged;
                // Handled suppresses WebView2's own download UI, and the file goes to the
                // temporary path.
                args.ResultFilePath = temporaryPath;
                args.Handled = true;
                return;
            }
            catch
            {
                // Kan het tijdelijke veilige pad niet worden gemaakt, dan wordt
                // het door de server toegestane bestandstype gewoon bewaard.
            }
        }

        // The deferral lets the Save dialog run after this handler returns. BeginInvoke puts the
        // dialog on the UI thread, and every path completes the deferral.
        var deferral = args.GetDeferral();
        args.Handled = true;
        try
        {
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // If the form is closing by the time the dialog would show, the download is
                    // cancelled instead.
                    if (IsDisposed || Disposing)
                    {
                        args.Cancel = true;
                        return;
                    }

                    using var saveDialog = new SaveFileDialog
                    {
                        Title = "Bestand opslaan",
                        FileName = AttachmentExportPolicy.SafeName(suggestedName),
                        InitialDirectory = KnownDownloadsFolder(),
                        Filter = "Alle bestanden (*.*)|*.*",
                        OverwritePrompt = true
                    };
                    // The chosen path replaces WebView2's suggested one. Cancelling the dialog
                    // cancels the download.
                    if (saveDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        args.ResultFilePath = saveDialog.FileName;
                    }
                    else
                    {
                        args.Cancel = true;
                    }
                }
                catch
                {
                    args.Cancel = true;
                }
                finally
                {
                    deferral.Complete();
                }
            }));
        }
        catch
        {
            // If BeginInvoke itself fails, the download is cancelled and the deferral completed
            // here, because the queued action will never run.
            args.Cancel = true;
            deferral.Complete();
        }
    }

    private bool ShouldOpenAttachment(string value)
    {
        return WebmailSecurityPolicy.IsAttachmentOpenUrl(value, AllowedHost);
    }

    /// <summary>
    /// Both checks must pass: the shared policy must allow the name, and the extension must not be
    /// on the local block list. Extensions compare case-insensitively and only the last one counts,
    /// so "report.pdf.EXE" is blocked.
    /// </summary>
    private static bool CanAutoOpenAttachment(string fileName)
    {
        return WebmailSecurityPolicy.CanOpenAttachment(fileName)
               && !DangerousAttachmentExtensions.Contains(Path.GetExtension(fileName));
    }

    /// <summary>
    /// Extensions that are never opened automatically, even if the shared policy allows them. Such
    /// files can still be saved through the Save dialog.
    /// </summary>
    private static readonly HashSet<string> DangerousAttachmentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".application", ".appref-ms", ".bat", ".chm", ".cmd",
        ".com", ".cpl", ".exe", ".gadget", ".hta", ".inf", ".ins",
        ".iso", ".jar", ".js", ".jse", ".lnk", ".msc", ".msi", ".msp",
        ".mst", ".pif", ".ps1", ".ps1xml", ".ps2", ".ps2xml", ".psc1",
        ".psc2", ".reg", ".scf", ".scr", ".settingcontent-ms", ".url",
        ".vb", ".vbe", ".vbs", ".ws", ".wsc", ".wsf", ".wsh"
    };

    /// <summary>
    /// Drops any directory part, trims, and replaces each character invalid in file names with '_'.
    /// For example, "a:b?.pdf" becomes "a_b_.pdf". A name left blank becomes "bijlage".
    /// </summary>
    private static string SafeDownloadFileName(string fileName)
    {
        string safeName = Path.GetFileName(fileName).Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalid, '_');
        }
        return string.IsNullOrWhiteSpace(safeName) ? "bijlage" : safeName;
    }

    /// <summary>
    /// Checks the type and source again once the download is complete. It then writes a
    /// Zone.Identifier alternate data stream marking the file as from the Internet zone (ZoneId=3)
    /// with the home URL as source, and reads it back. If the mark cannot be confirmed, the file is
    /// not opened. Any failure ends in a warning box instead of launching.
    /// </summary>
    private void OpenDownloadedAttachment(string filePath, string sourceUri)
    {
        try
        {
            if (!CanAutoOpenAttachment(Path.GetFileName(filePath))
                || !ShouldOpenAttachment(sourceUri))
            {
                throw new InvalidDataException(
                    "Dit bestandstype kan alleen via Opslaan als worden gedownload.");
            }

            // Windows gebruikt deze Mark of the Web-zone om de juiste
            // waarschuwingen te tonen voordat een Office-bijlage start.
            File.WriteAllText(
                filePath + ":Zone.Identifier",
                "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl="
                + HomeUrl + "\r\n");
            if (!File.ReadAllText(filePath + ":Zone.Identifier")
                    .Contains("ZoneId=3", StringComparison.Ordinal))
                throw new IOException(
                    "De internetmarkering kon niet worden gecontroleerd. Sla de bijlage eerst op.");
            // Making the file read-only is best effort, and a failure here does not stop it from
            // opening.
            try
            {
                File.SetAttributes(filePath,
                    File.GetAttributes(filePath) | FileAttributes.ReadOnly);
            }
            catch
            {
            }

            // The file opens through the shell with its registered program, and the working
            // directory is set to its own temporary folder.
            string? workingDirectory = Path.GetDirectoryName(filePath);
            Process.Start(new ProcessStartInfo(filePath)
            {
                UseShellExecute = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory)
                    ? Path.GetTempPath()
                    : workingDirectory
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "De bijlage is gedownload, maar Windows kon geen geschikt programma openen.\n\n"
                + exception.Message,
                "Bijlage openen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string BridgeForAccount() => NativeBridgeScript
        .Replace("__XELAMAIL_ORIGIN__", JsonSerializer.Serialize(
            new Uri(HomeUrl).GetLeftPart(UriPartial.Authority)))
        .Replace("__XELAMAIL_ACCOUNT__", JsonSerializer.Serialize(accountAddress));

    /// <summary>
    /// Moves the primary window to another account's host. HostFor validates the address before any
    /// state changes. The switch is refused while popups are open, because they still check against
    /// the old host. State, credential host and saved address change before the bridge is rebuilt,
    /// since BridgeForAccount reads them. Assumes the web view is already initialized.
    /// </summary>
    private async Task SwitchServerAsync(string address)
    {
        try
        {
            string host = MailServerAddress.HostFor(address);
            if (Application.OpenForms.OfType<WebmailForm>().Any(
                form => !ReferenceEquals(form, this)))
                throw new InvalidOperationException(
                    "Sluit eerst de losse berichtvensters voordat je van server wisselt.");
            accountAddress = address.Trim().ToLowerInvariant();
            AllowedHost = host;
            WindowsCredentialStore.UseHost(host);
            MailServerAddress.Save(accountAddress);
            if (nativeScriptId is not null)
                webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(nativeScriptId);
            // The new controller reads the updated host and address. The home page is loaded only
            // after the new bridge is registered.
            attachmentDrag?.Dispose();
            attachmentDrag = new AttachmentDragController(this, webView.CoreWebView2, () => AllowedHost, () => accountAddress);
            nativeScriptId = await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeForAccount());
            ShowLoading();
            webView.CoreWebView2.Navigate(HomeUrl);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "XelaMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Used by the retry button and by refresh before initialization. InitializeAsync returns at
    /// once if already done, otherwise it completes a startup that failed earlier, creating an
    /// environment if none exists yet.
    /// </summary>
    private async Task NavigateHomeAsync()
    {
        retryButton.Visible = false;
        statusText.Text = "Opnieuw verbinden…";

        try
        {
            await InitializeAsync(environment);
            webView.CoreWebView2.Navigate(HomeUrl);
        }
        catch (Exception exception)
        {
            ShowConnectionError(FriendlyStartupError(exception));
        }
    }

    /// <summary>
    /// Loading state: spinner shown, retry and change-account hidden. Secondary windows show a
    /// different wording.
    /// </summary>
    private void ShowLoading()
    {
        changeAccountButton.Visible = false;
        statusText.Text = isPrimaryWindow ? "XelaMail opent je mailbox…" : "XelaMail wordt geladen…";
        loadingSpinner.Visible = true; retryButton.Visible = false; statusPanel.Visible = true; statusPanel.BringToFront(); PositionStatusControls();
    }

    /// <summary>
    /// Hides the panel and spinner and moves keyboard focus into the page.
    /// </summary>
    private void ShowWebContent()
    {
        loadingSpinner.Visible = false;
        statusPanel.Visible = false;
        webView.Focus();
    }

    /// <summary>
    /// Like the loading state but with its own message. It leaves the change-account button as it
    /// is.
    /// </summary>
    private void ShowSessionRecovery()
    {
        statusText.Text = "XelaMail herstelt je sessie…";
        loadingSpinner.Visible = true; retryButton.Visible = false; statusPanel.Visible = true; statusPanel.BringToFront(); PositionStatusControls();
    }

    /// <summary>
    /// Error state: retry always shown, change-account only for an initialized primary window,
    /// because SwitchServerAsync needs an existing web view.
    /// </summary>
    private void ShowConnectionError(string message)
    {
        changeAccountButton.Visible = isPrimaryWindow && initialized;
        statusText.Text = message;
        loadingSpinner.Visible = false; retryButton.Visible = true; statusPanel.Visible = true; statusPanel.BringToFront(); PositionStatusControls();
    }

    /// <summary>
    /// Centres the controls horizontally with at least 12 pixels of margin: the spinner 62 pixels
    /// above the middle, retry 45 below it, change-account 40 under retry. For example, a 800x600
    /// panel puts the spinner at 238, retry at 345 and change-account at 385.
    /// </summary>
    private void PositionStatusControls()
    {
        loadingSpinner.Left = Math.Max(12, (statusPanel.ClientSize.Width - loadingSpinner.Width) / 2); loadingSpinner.Top = Math.Max(12, statusPanel.ClientSize.Height / 2 - 62);
        loadingSpinner.BringToFront();
        retryButton.Left = Math.Max(12, (statusPanel.ClientSize.Width - retryButton.Width) / 2); retryButton.Top = Math.Max(12, statusPanel.ClientSize.Height / 2 + 45);
        retryButton.BringToFront();
        changeAccountButton.Left = Math.Max(12, (statusPanel.ClientSize.Width - changeAccountButton.Width) / 2);
        changeAccountButton.Top = retryButton.Top + 40;
        changeAccountButton.BringToFront();
    }

    /// <summary>
    /// Like IsAllowedWebmailUri, but a blank value and about:blank also count as internal, so
    /// navigations and popups without a URL stay in the app. Relative strings fail TryCreate and
    /// count as external.
    /// </summary>
    private bool IsAllowedInternalUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (value is "about:blank")
        {
            return true;
        }

        return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && uri.Host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase)
               && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Only HTTPS on port 443 to one of two fixed sign-in hosts, compared case-insensitively.
    /// </summary>
    private static bool IsAllowedOAuthUrl(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
           && uri.Port == 443
           && (uri.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("login.microsoftonline.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shell launch is limited to URLs that the shared external-link policy accepts, and launch
    /// failures are ignored.
    /// </summary>
    private static void OpenInDefaultApplication(string target)
    {
        if (!WebmailSecurityPolicy.IsExternalLink(target))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(target)
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Prefers the Downloads folder in the user profile and falls back to Documents when that
    /// folder does not exist.
    /// </summary>
    private static string KnownDownloadsFolder()
    {
        string downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        return Directory.Exists(downloads)
            ? downloads
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Any exception message mentioning WebView2 is treated as a runtime problem. Everything else
    /// is shown with its own message.
    /// </summary>
    private static string FriendlyStartupError(Exception exception)
    {
        if (exception.Message.Contains("WebView2", StringComparison.OrdinalIgnoreCase))
        {
            return "Microsoft Edge WebView2 Runtime ontbreekt of kan niet worden gestart. Werk Microsoft Edge bij en probeer het opnieuw.";
        }

        return "XelaMail kon niet worden gestart.\n" + exception.Message;
    }

    /// <summary>
    /// The primary window saves its normal-state bounds (RestoreBounds when maximized or minimized)
    /// and whether it was last maximized, so closing while minimized keeps the earlier state. A
    /// user closing a secondary window on a webmail page is cancelled the first time and the page
    /// is asked instead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (isPrimaryWindow)
        {
            WindowStateStore.Save(
                WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
                lastVisibleWindowState == FormWindowState.Maximized);
        }
        else if (e.CloseReason == CloseReason.UserClosing && !allowSecondaryClose
                 && initialized && webView.CoreWebView2 is not null
                 && IsAllowedWebmailUri(webView.CoreWebView2.Source))
        {
            e.Cancel = true;
            if (!secondaryCloseCheckPending)
            {
                _ = RequestSecondaryWindowCloseAsync();
            }
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Calls the page's close hook when one exists and lets the page close the window later through
    /// a close message. ExecuteScriptAsync returns the result as JSON text, so "true" means the
    /// hook ran. With no hook, or on a script error, the window closes directly.
    /// </summary>
    private async Task RequestSecondaryWindowCloseAsync()
    {
        if (secondaryCloseCheckPending || IsDisposed || webView.CoreWebView2 is null)
        {
            return;
        }

        secondaryCloseCheckPending = true;
        bool handled = false;
        try
        {
            const string script = """
            (() => {
              if (typeof window.__calviviaRequestWindowClose !== 'function') return false;
              window.__calviviaRequestWindowClose();
              return true;
            })()
            """;
            handled = string.Equals(
                await webView.CoreWebView2.ExecuteScriptAsync(script),
                "true",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            handled = false;
        }
        finally
        {
            secondaryCloseCheckPending = false;
        }

        if (!handled && !IsDisposed)
        {
            allowSecondaryClose = true;
            Close();
        }
    }

    /// <summary>
    /// Releases what the form owns. The static network subscription is removed, helpers are
    /// disposed, and the tray icon is hidden before disposal so it leaves the notification area.
    /// Icon is set to null before the icon objects it may point to are disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (networkEventsSubscribed)
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        attachmentDrag?.Dispose();
        clientUpdater?.Dispose();
        if (unreadTrayIcon is not null)
        {
            unreadTrayIcon.Visible = false;
            unreadTrayIcon.Dispose();
        }
        Icon = null;
        unreadWindowIcon?.Dispose();
        unreadTrayImage?.Dispose();
        normalWindowIcon.Dispose();
        base.OnFormClosed(e);
    }
}
