using Eto.Forms;
using Eto.Drawing;
using Rhino;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using Dorreno.Rhino.Utils;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace Dorreno.Rhino
{
    /// <summary>
    /// An Eto panel whose content is the web view above a row of three buttons. The instance fields
    /// below hold the bridge and repaint state, and most work on them is queued onto the UI thread
    /// with Application.AsyncInvoke, because script results and downloads complete on thread-pool
    /// continuations.
    /// </summary>
    public class RhinoChatWebView : Panel
    {
        /// <summary>
        /// Enables the diagnostic logging written through DebugLog.
        /// </summary>
        public static bool DebugMode { get; set; } = false;

        // --- #region Diag ---
        private static void DebugLog(string message) { if (DebugMode) global::Rhino.RhinoApp.WriteLine("[Dorreno:Diag] " + message); }
        // --- #endregion Diag ---

        private WebView webView;
        /// <summary>
        /// Set by OnDocumentLoaded. Until then NudgeWebView does nothing, so nudges requested while
        /// the page is still loading are dropped; OnDocumentLoaded issues one itself if the panel
        /// was already shown.
        /// </summary>
        private bool _webViewReady = false;
        /// <summary>
        /// Timers started by RunWhenRhinoFree that have not yet fired their last tick. Each timer
        /// removes itself when it stops, and DisposeWebView stops whatever remains so deferred
        /// requests never run against a disposed web view.
        /// </summary>
        private readonly HashSet<Eto.Forms.UITimer> _pendingWaits = new HashSet<Eto.Forms.UITimer>();
        /// <summary>
        /// Construction time, the base for the load and panel-show timings written through
        /// DebugLog.
        /// </summary>
        private DateTime _constructedAt;
        private DateTime? _documentLoadedAt;
        /// <summary>
        /// Set on the first OnPanelShown only. OnDocumentLoaded checks it to decide whether the
        /// panel is already visible and needs a nudge.
        /// </summary>
        private DateTime? _firstPanelShownAt;
        private bool _sizeLogged;
        /// <summary>
        /// The window whose GotFocus currently carries OnParentWindowActivated. It is kept so the
        /// handler can be moved when the panel lands in another window, and removed in
        /// DisposeWebView.
        /// </summary>
        private Window _hookedWindow;
        /// <summary>
        /// Base address of the site, read once per process from the DORRENO_SITE_URL environment
        /// variable, with a built-in fallback. It builds the dashboard address the view loads and
        /// is the reference for IsOnSite, which compares only scheme, host and port, so any path on
        /// that server passes.
        /// </summary>
        private static readonly string SITE_URL = Environment.GetEnvironmentVariable("DORRENO_SITE_URL") ?? "https://dorreno.com";

        // Repaint-on-RhinoApp.Idle (debounced)
        private bool _repaintPending;

        // Diag: deferred WebView2 environment log
        private bool _needsDeferredEnvLog;
        /// <summary>
        /// Makes LogCoreWebView2Details run at most once, whether it is first reached from the
        /// constructor or from the deferred call in OnDocumentLoaded.
        /// </summary>
        private bool _hasLoggedEnv;
        /// <summary>
        /// The native control kept when CoreWebView2 was still null during clipboard setup.
        /// TryDeferredClipboardSetup reads it again on each document load until the subscription
        /// succeeds.
        /// </summary>
        private object _nativeControlObject;
        /// <summary>
        /// Title prefix that the injected script sets on each doorbell ring. The script appends an
        /// increasing counter, so consecutive rings are distinct titles, e.g. "rhino-bridge-ring:1"
        /// and then "rhino-bridge-ring:2".
        /// </summary>
        private const string RingPrefix = "rhino-bridge-ring:";
        /// <summary>
        /// True while one _takeOutbox call is in flight; DrainOutbox does not start a second one in
        /// the meantime.
        /// </summary>
        private bool _draining;
        /// <summary>
        /// Records a ring that arrived while _draining was set. The finished drain then runs
        /// another one at once, so a queued request does not wait for the page's next one-second
        /// ring.
        /// </summary>
        private bool _drainAgain;
        /// <summary>
        /// Set once PermissionRequested has a handler on the current CoreWebView2. ReloadWebView
        /// clears it because the new view has its own CoreWebView2.
        /// </summary>
        private bool _clipboardPermissionRegistered;

        // A request the page queued in its outbox.
        private class OutboxItem
        {
            /// <summary>
            /// One element of the JSON array that _takeOutbox returns; command names the handler,
            /// e.g. "readConsole".
            /// </summary>
            public string command { get; set; }
            /// <summary>
            /// Either empty or the request's parameters with a leading '?', e.g. "?lines=50", as
            /// _enqueue writes them. Handlers accept that form directly.
            /// </summary>
            public string query { get; set; }
        }
        /// <summary>
        /// Limits the DebugMode user-agent probe to one per panel instance, even though
        /// OnDocumentLoaded runs on every navigation and reload.
        /// </summary>
        private bool _hasLoggedUserAgent;

        // RhinoApp.PostCancelEvent, resolved once per process by reflection.
        private static System.Reflection.MethodInfo _postCancelEvent;
        /// <summary>
        /// Marks that the reflection lookup has been tried. When it found nothing, _postCancelEvent
        /// stays null and CancelActiveRhinoCommand relies on the keystroke alone.
        /// </summary>
        private static bool _postCancelEventResolved;

        /// <summary>
        /// Builds the web view and subscribes to its load and title events. It then runs the
        /// reflection-based setup against the native control, whose CoreWebView2 may still be null;
        /// in that case parts of the setup are retried on DocumentLoaded. Finally it lays out the
        /// controls and subscribes to RhinoDoc.EndOpenDocument, a static event that only
        /// DisposeWebView unsubscribes.
        /// </summary>
        public RhinoChatWebView()
        {
            _constructedAt = DateTime.Now;
            DebugLog($"WebView constructing at {_constructedAt:HH:mm:ss.fff}");

            // Initialize WebView
            webView = new WebView();

            // Load Dashboard
            webView.Url = new Uri(SITE_URL + "/dashboard");

            // Wire up events
            webView.DocumentLoaded += OnDocumentLoaded;
            // Title changes are the page's only signal to Rhino: every bridge request starts as
            // one.
            webView.DocumentTitleChanged += OnWebViewTitleChanged;

            // Diagnostic: log size changes
            webView.SizeChanged += (s, e) =>
            {
                // The first size change is always passed to DebugLog; later ones are passed only
                // in DebugMode.
                if (!_sizeLogged || DebugMode)
                {
                    DebugLog($"WebView SizeChanged: {webView.Size.Width}x{webView.Size.Height}, Visible={webView.Visible}");
                    _sizeLogged = true;
                }
            };

            // The native control is only reached through reflection. On WebView2 it exposes a
            // CoreWebView2 property and on macOS an Inspectable property may exist; each helper
            // returns quietly when its property is missing.
            var controlObject = webView.ControlObject;

            // --- #region Diag: log WebView2 environment ---
            LogWebView2Environment(controlObject);
            // --- #endregion Diag ---

            // Enable the web inspector where the platform supports it
            SetInspectableIfAvailable(controlObject);

            // Grant clipboard permission via PermissionRequested event
            GrantClipboardPermissionIfAvailable(controlObject);

            // The same three buttons are built again in ReloadWebView, so a change here has to be
            // repeated there.
            var openScriptsButton = new Button
            {
                Text = "Saved Scripts",
                Height = 22,
                Font = new Font(SystemFont.Default, 9)
            };
            // Runs the DorrenoScripts command through Rhino's command line with echo off.
            openScriptsButton.Click += (sender, e) => RhinoApp.RunScript("DorrenoScripts", false);

            var refreshButton = new Button
            {
                Text = "Refresh",
                Height = 22,
                Font = new Font(SystemFont.Default, 9)
            };
            // Refresh only lays out the existing page again through NudgeWebView. It reloads
            // nothing, and before the first document load it does nothing at all.
            refreshButton.Click += (sender, e) => NudgeWebView();

            var reloadButton = new Button
            {
                Text = "Reload Dorreno",
                Height = 22,
                Font = new Font(SystemFont.Default, 9)
            };
            // Reload throws away the web view and builds a new one with a fresh page load.
            reloadButton.Click += (sender, e) => ReloadWebView();

            // Simple layout: WebView + button row
            var layout = new DynamicLayout();
            layout.BeginVertical();
            // yscale lets the web view take all spare height; the button row, added with yscale
            // false, keeps its natural height.
            layout.Add(webView, yscale: true);
            // An inner layout lets the buttons share one row with 4 pixels between them, each
            // stretched equally by xscale.
            var buttonRow = new DynamicLayout { Spacing = new Size(4, 0) };
            buttonRow.BeginHorizontal();
            buttonRow.Add(openScriptsButton, xscale: true);
            buttonRow.Add(refreshButton, xscale: true);
            buttonRow.Add(reloadButton, xscale: true);
            buttonRow.EndHorizontal();
            layout.Add(buttonRow, yscale: false);
            layout.EndVertical();

            this.Content = layout;
            // Handles Escape at the Eto level; the injected script separately swallows Escape
            // inside the page.
            this.KeyDown += OnKeyDown;

            // This is a static Rhino event, so the subscription keeps the panel reachable until
            // DisposeWebView removes it.
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
        }

        // Mark Escape as handled so it does not close the host panel.
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Escape)
                e.Handled = true;
        }

        // Repaint once Rhino reaches Idle after a document opens.
        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Deferred to RepaintWhenIdle so the hide/show does not run while the document open is
            // still in progress.
            RepaintWhenIdle();
        }

        /// <summary>
        /// Debounced: while a repaint is pending, further calls return at once, so several
        /// documents opened in a row produce one repaint. The Idle handler keeps returning while a
        /// command runs, and only detaches and repaints on the first idle tick with no command
        /// active.
        /// </summary>
        private void RepaintWhenIdle()
        {
            if (_repaintPending)
                return;

            _repaintPending = true;
            // Declared before it is assigned so the lambda can refer to itself when it
            // unsubscribes.
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // Wait until no command is running.
                if (global::Rhino.Commands.Command.InCommand())
                    return;

                // Detaching first makes this a one-shot handler. Clearing _repaintPending
                // afterwards lets the next EndOpenDocument schedule a new repaint.
                RhinoApp.Idle -= idle;
                _repaintPending = false;
                RepaintWebView();
            };
            RhinoApp.Idle += idle;
        }

        /// <summary>
        /// Hides the view on one UI tick and shows it on a later one through nested AsyncInvoke
        /// calls, which makes the native view draw again. Exceptions in either step are swallowed.
        /// </summary>
        private void RepaintWebView()
        {
            // Hide the WebView, then show it again on the next tick.
            var app = Application.Instance;
            app.AsyncInvoke(() =>
            {
                try
                {
                    // DisposeWebView may have disposed the view and set it to null between
                    // scheduling and running, so each step checks it again.
                    if (webView == null)
                        return;
                    webView.Visible = false;
                    app.AsyncInvoke(() =>
                    {
                        try
                        {
                            if (webView != null)
                                webView.Visible = true;
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Called from outside this class when the host panel is shown. It records the first show,
        /// moves the focus hook to the current parent window, then nudges. The nudge does nothing
        /// until the page has loaded, and OnDocumentLoaded covers that case.
        /// </summary>
        public void OnPanelShown(global::Rhino.UI.ShowPanelReason reason)
        {
            if (!_firstPanelShownAt.HasValue)
                _firstPanelShownAt = DateTime.Now;

            DebugLog($"PanelShown: reason={reason}, webViewReady={_webViewReady}, " +
                $"timeSinceConstruct={(DateTime.Now - _constructedAt).TotalMilliseconds:F0}ms, " +
                $"size={webView?.Size.Width}x{webView?.Size.Height}");

            HookParentWindowActivated();
            NudgeWebView();
        }

        /// <summary>
        /// Nudges the WebView whenever the parent window regains focus. Re-run on
        /// every panel show because the panel can end up in a different window.
        /// </summary>
        private void HookParentWindowActivated()
        {
            // Nothing to do when there is no parent window yet or it is already the hooked one.
            // Otherwise the old window is unhooked first, so at most one window at a time calls
            // OnParentWindowActivated.
            var parentWindow = ParentWindow;
            if (parentWindow == null || ReferenceEquals(parentWindow, _hookedWindow))
                return;

            if (_hookedWindow != null)
                _hookedWindow.GotFocus -= OnParentWindowActivated;
            _hookedWindow = parentWindow;
            _hookedWindow.GotFocus += OnParentWindowActivated;
        }

        /// <summary>
        /// Each time the parent window regains focus, the web view is laid out again.
        /// </summary>
        private void OnParentWindowActivated(object sender, EventArgs e)
        {
            NudgeWebView();
        }

        /// <summary>
        /// Shrinks the parent window by one pixel and restores its size on the
        /// next tick, which makes the WebView lay out and repaint again.
        /// </summary>
        public void NudgeWebView()
        {
            // A missing view and a page that has not finished loading both make this do nothing.
            if (webView == null || !_webViewReady)
                return;

            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // Read inside the queued call, so it uses whichever window holds the panel
                    // when the call runs.
                    var w = ParentWindow;
                    if (w != null)
                    {
                        // The original size is captured in the closure. For example, a 400x800
                        // window becomes 400x799 on this tick and is set back to 400x800 on the
                        // next, which forces a layout pass.
                        Size original = w.Size;
                        w.Size = new Size(original.Width, original.Height - 1);
                        Application.Instance.AsyncInvoke(() =>
                        {
                            // Restored in a second queued call, so the shrunken size is applied
                            // before it is undone.
                            w.Size = original;
                        });
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Used before a capture and after each runScript. Views with redraw disabled are
        /// re-enabled with a console note; the views are redrawn in every case, and a null document
        /// does nothing.
        /// </summary>
        private static void RestoreViewportRedraw(RhinoDoc doc)
        {
            if (doc == null)
                return;
            if (!doc.Views.RedrawEnabled)
            {
                // A previous capture may have left redraw disabled.
                RhinoApp.WriteLine("[Dorreno] Viewport redraw was left disabled — re-enabling");
                doc.Views.RedrawEnabled = true;
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Diagnostics only, and no failure escapes: errors go to DebugLog. If CoreWebView2 is not
        /// created yet, _needsDeferredEnvLog is set so OnDocumentLoaded tries again. A control
        /// without that property skips straight to the screen line.
        /// </summary>
        private void LogWebView2Environment(object controlObject)
        {
            if (controlObject == null) return;
            try
            {
                // Access the underlying CoreWebView2 via reflection
                var cwv2Prop = controlObject.GetType().GetProperty("CoreWebView2");
                if (cwv2Prop != null)
                {
                    var cwv2 = cwv2Prop.GetValue(controlObject);
                    if (cwv2 != null)
                    {
                        LogCoreWebView2Details(cwv2);
                    }
                    else
                    {
                        // CoreWebView2 not yet available — try again after DocumentLoaded
                        DebugLog("CoreWebView2 not yet initialized, will log environment after document load");
                        _needsDeferredEnvLog = true;
                    }
                }

                // Primary screen DPI
                var screen = Screen.PrimaryScreen;
                if (screen != null)
                {
                    // Scale is relative to 96 DPI, so a scale of 1.5 is logged as 144.
                    DebugLog($"Primary screen: {screen.Bounds.Width}x{screen.Bounds.Height}, " +
                        $"Scale={screen.Scale}, DPI={screen.Scale * 96}");
                }
            }
            catch (Exception ex)
            {
                DebugLog($"Environment logging error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the runtime version through Environment.BrowserVersionString, entirely by
        /// reflection. The flag is set before the work, so even a failed attempt counts as the one
        /// attempt.
        /// </summary>
        private void LogCoreWebView2Details(object cwv2)
        {
            if (_hasLoggedEnv || cwv2 == null) return;
            _hasLoggedEnv = true;
            try
            {
                // Browser version
                var envProp = cwv2.GetType().GetProperty("Environment");
                if (envProp != null)
                {
                    var env = envProp.GetValue(cwv2);
                    if (env != null)
                    {
                        var vProp = env.GetType().GetProperty("BrowserVersionString");
                        if (vProp != null)
                            DebugLog($"WebView2 runtime version: {vProp.GetValue(env)}");
                    }
                }

                // Settings
                var settingsProp = cwv2.GetType().GetProperty("Settings");
                if (settingsProp != null)
                {
                    var settings = settingsProp.GetValue(cwv2);
                    if (settings != null)
                    {
                        var swipeProp = settings.GetType().GetProperty("IsSwipeNavigationEnabled");
                        DebugLog($"WebView2 settings accessible: true");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog($"CoreWebView2 detail logging error: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns on the web inspector when the native control has a writable Inspectable property
        /// and the OS check passes. A failure is written to the Rhino console rather than thrown.
        /// </summary>
        private void SetInspectableIfAvailable(object controlObject)
        {
            if (controlObject == null) return;

            try
            {
                // On anything other than macOS, IsInspectableSupportedOnThisOS answers false, so
                // Windows returns here after logging the skip.
                if (!IsInspectableSupportedOnThisOS()) // Guard against "unknown selector setInspectable:" on older macOS
                {
                    DebugLog("Skipping WKWebView.Inspectable: not supported on this OS version");
                    return;
                }

                // Check if the control has an Inspectable property (WKWebView on macOS)
                var inspectableProperty = controlObject.GetType().GetProperty("Inspectable");
                if (inspectableProperty != null && inspectableProperty.CanWrite)
                {
                    // The console line is written only when the property was actually set.
                    inspectableProperty.SetValue(controlObject, true);
                    RhinoApp.WriteLine("Web inspector enabled");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Could not set Inspectable property: {ex.Message}");
            }
        }

        /// <summary>
        /// WKWebView.Inspectable is only available on macOS 13.3 and later.
        /// </summary>
        private static bool IsInspectableSupportedOnThisOS()
        {
            try
            {
                // Every OS other than macOS answers false.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return false;
                var os = Environment.OSVersion.Version;
                // Compares the whole version: 13.3 and 14.0 pass, 13.2.1 does not. Any exception
                // while reading the version also answers false.
                var supported = os >= new Version(13, 3);

                DebugLog($"macOS {os} detected; WKWebView.Inspectable supported: {supported}");
                return supported;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets up the handler that allows clipboard permission requests on WebView2. If there is
        /// no CoreWebView2 property, the method returns at once. If the property exists but its
        /// value is still null, the control is stored for the retry in OnDocumentLoaded.
        /// </summary>
        private void GrantClipboardPermissionIfAvailable(object controlObject)
        {
            if (controlObject == null) return;
            try
            {
                // WebView2-specific: subscribe to PermissionRequested via reflection
                // macOS will just not have this property, which is fine
                var cwv2Prop = controlObject.GetType().GetProperty("CoreWebView2");
                if (cwv2Prop == null) return;

                var cwv2 = cwv2Prop.GetValue(controlObject);
                if (cwv2 != null)
                {
                    SubscribeToPermissionRequested(cwv2);
                }
                else
                {
                    // WebView2 not yet ready - will retry on DocumentLoaded event
                    _nativeControlObject = controlObject;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Could not set up clipboard permissions: " + ex.Message);
            }
        }

        /// <summary>
        /// Called on every document load. It returns at once when already subscribed or when no
        /// control was stored. If CoreWebView2 is still null, nothing is subscribed and the next
        /// load tries again.
        /// </summary>
        private void TryDeferredClipboardSetup()
        {
            if (_clipboardPermissionRegistered || _nativeControlObject == null) return;
            try
            {
                var cwv2Prop = _nativeControlObject.GetType().GetProperty("CoreWebView2");
                var cwv2 = cwv2Prop?.GetValue(_nativeControlObject);
                if (cwv2 != null)
                {
                    SubscribeToPermissionRequested(cwv2);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Deferred clipboard setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes OnPermissionRequested by reflection, because the event's delegate type is
        /// only reachable at run time. The handler takes (object, object); CreateDelegate binds it
        /// to the event's handler type because the reference-type arguments can be passed as
        /// object. If CoreWebView2 has no such event, the flag stays unset.
        /// </summary>
        private void SubscribeToPermissionRequested(object coreWebView2)
        {
            if (_clipboardPermissionRegistered) return;
            var eventInfo = coreWebView2.GetType().GetEvent("PermissionRequested");
            if (eventInfo == null) return;

            // Create a delegate to our handler method
            var handlerMethod = Delegate.CreateDelegate(
                eventInfo.EventHandlerType,
                this,
                typeof(RhinoChatWebView).GetMethod("OnPermissionRequested", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));

            eventInfo.AddEventHandler(coreWebView2, handlerMethod);
            // Set after AddEventHandler returns, so a repeat call cannot add a second handler to
            // the same view.
            _clipboardPermissionRegistered = true;
        }

        /// <summary>
        /// Grants any permission whose kind's enum name contains "Clipboard" by setting State to
        /// the enum value named Allow. Every other kind is left untouched. Missing properties just
        /// return, and errors are logged.
        /// </summary>
        private void OnPermissionRequested(object sender, object args)
        {
            try
            {
                var argTypeProperty = args.GetType().GetProperty("PermissionKind");
                if (argTypeProperty == null) return;

                var permissionKind = argTypeProperty.GetValue(args);
                // Matching on the enum value's name needs no WebView2 types at compile time; a
                // kind named ClipboardRead, for example, matches.
                if (permissionKind.ToString().Contains("Clipboard"))
                {
                    var stateProperty = args.GetType().GetProperty("State");
                    if (stateProperty != null)
                    {
                        // Set to CoreWebView2PermissionState.Allow
                        object allowState = Enum.Parse(stateProperty.PropertyType, "Allow");
                        stateProperty.SetValue(args, allowState);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error handling permission request: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the web view instead of reloading its page. The old view loses its
        /// DocumentLoaded handler and is disposed, a new view loads the dashboard, and the whole
        /// layout is rebuilt around it. Nothing happens unless Content is still a DynamicLayout and
        /// a view exists, so after DisposeWebView this does nothing. Errors go to the console.
        /// </summary>
        private void ReloadWebView()
        {
            try
            {
                RhinoApp.WriteLine("Restarting Dorreno for Rhino...");
                
                // Ensure there's a Content container to add the panel to
                if (this.Content is DynamicLayout && webView != null)
                {
                    // Unhook events, dispose, and rebuild instance to clear stuck JS/CSS from hard reloads
                    webView.DocumentLoaded -= OnDocumentLoaded;
                    webView.Dispose();
                    
                    webView = new WebView();
                    webView.Url = new Uri(SITE_URL + "/dashboard");
                    webView.DocumentLoaded += OnDocumentLoaded;
                    webView.DocumentTitleChanged += OnWebViewTitleChanged;
                    // The clipboard permission belonged to the old view; the new one asks again.
                    _clipboardPermissionRegistered = false;
                    // Dropping the stored native control means a deferred retry can only target
                    // the new view.
                    _nativeControlObject = null;
                    // If the new view's CoreWebView2 does not exist yet, its control is stored and
                    // the permission handler is attached on its first DocumentLoaded.
                    GrantClipboardPermissionIfAvailable(webView.ControlObject);

                    var openScriptsButton = new Button
                    {
                        Text = "Saved Scripts",
                        Height = 22,
                        Font = new Font(SystemFont.Default, 9)
                    };
                    openScriptsButton.Click += (sender, e) => RhinoApp.RunScript("DorrenoScripts", false);

                    var refreshButton = new Button
                    {
                        Text = "Refresh",
                        Height = 22,
                        Font = new Font(SystemFont.Default, 9)
                    };
                    refreshButton.Click += (sender, e) => NudgeWebView();

                    var reloadButton = new Button
                    {
                        Text = "Reload Dorreno",
                        Height = 22,
                        Font = new Font(SystemFont.Default, 9)
                    };
                    reloadButton.Click += (sender, e) => ReloadWebView();

                    var layout = new DynamicLayout();
                    layout.BeginVertical();
                    layout.Add(webView, yscale: true);
                    var buttonRow = new DynamicLayout { Spacing = new Size(4, 0) };
                    buttonRow.BeginHorizontal();
                    buttonRow.Add(openScriptsButton, xscale: true);
                    buttonRow.Add(refreshButton, xscale: true);
                    buttonRow.Add(reloadButton, xscale: true);
                    buttonRow.EndHorizontal();
                    layout.Add(buttonRow, yscale: false);
                    layout.EndVertical();
                    
                    // Replacing Content detaches the old layout together with the old buttons.
                    this.Content = layout;
                    // Removing the handler before adding it keeps exactly one KeyDown subscription
                    // on this panel.
                    this.KeyDown -= OnKeyDown;
                    this.KeyDown += OnKeyDown;
                    RhinoApp.WriteLine("Dorreno restarted. ");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during robust WebView reload: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the title to a value that OnWebViewTitleChanged ignores. A following request that
        /// sets the same title as the previous one is then a real change again. The change runs
        /// queued, after the current handler returns.
        /// </summary>
        private void ResetDocumentTitle()
        {
            Application.Instance.AsyncInvoke(() =>
            {
                webView.ExecuteScript("document.title = 'rhino-bridge-idle';");
            });
        }

        /// <summary>
        /// Pulls every request the page has queued in one call, then handles them in order. Nothing
        /// is taken while the page is off-site. Rings that arrive while a take is in flight
        /// collapse into one extra drain.
        /// </summary>
        private void DrainOutbox()
        {
            // Takes every request the page queued since the last drain. The
            // title change is only a doorbell.
            if (!IsOnSite())
            {
                DebugLog("Outbox ignored: page is not on " + SITE_URL);
                return;
            }
            // Re-entrancy guard: a ring during a take only records that another take is needed.
            if (_draining)
            {
                _drainAgain = true;
                return;
            }
            _draining = true;
            _drainAgain = false;
            // The script yields an empty string when the bridge object is missing or the outbox is
            // empty. Otherwise it yields url-safe base64 of the JSON array, and _takeOutbox has
            // already emptied the page-side outbox.
            webView.ExecuteScriptAsync("return window.DorrenoBridge ? window.DorrenoBridge._takeOutbox() : '';")
                .ContinueWith(task =>
                {
                    // The continuation runs on a thread-pool thread, so the result is handled back
                    // on the UI thread.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        List<OutboxItem> items = null;
                        try
                        {
                            // A faulted script goes through the same catch as a decoding failure;
                            // in both cases no request from this take is run.
                            if (task.IsFaulted)
                                throw task.Exception.GetBaseException();
                            // Example: the page queued
                            // [{"command":"readConsole","query":"?lines=50"}]. Its base64 decodes
                            // back to that JSON and yields one OutboxItem, which reaches
                            // HandleCommand("readConsole", "?lines=50").
                            if (!string.IsNullOrEmpty(task.Result))
                                items = JsonConvert.DeserializeObject<List<OutboxItem>>(BridgeEncoding.DecodeUrlSafeBase64(task.Result));
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine("[Dorreno] Could not read requests from Dorreno: " + ex.Message);
                        }
                        finally
                        {
                            // Cleared before the commands run, so a ring raised while handling
                            // them starts a fresh drain instead of only setting _drainAgain.
                            _draining = false;
                        }
                        // Items without a command are skipped and a null query becomes empty. The
                        // commands run one after another on this UI tick.
                        if (items != null)
                            foreach (var item in items)
                                if (!string.IsNullOrEmpty(item?.command))
                                    HandleCommand(item.command, item.query ?? string.Empty);
                        // A ring arrived during the take, so there may be items this take did not
                        // see.
                        if (_drainAgain)
                            DrainOutbox();
                    });
                });
        }

        /// <summary>
        /// Handles two title forms. A ring ("rhino-bridge-ring:N") only schedules DrainOutbox. The
        /// direct form "rhino-bridge:command?query" carries the request itself and is used by the
        /// DebugMode probes this class injects. Both are refused while the page is off-site, and
        /// any other title is ignored.
        /// </summary>
        private void OnWebViewTitleChanged(object sender, WebViewTitleEventArgs e)
        {
            // The ring only says "look at the outbox"; it carries no request data.
            string title = e.Title;
            if (title != null && (title.StartsWith(RingPrefix) || title.StartsWith("rhino-bridge:")) && !IsOnSite())
            {
                DebugLog("Bridge request ignored: page is not on " + SITE_URL);
                return;
            }
            if (title != null && title.StartsWith(RingPrefix))
            {
                Application.Instance.AsyncInvoke(DrainOutbox);
                return;
            }

            // Check if title starts with our protocol
            if (title != null && title.StartsWith("rhino-bridge:"))
            {
                // Parse command (everything after the prefix)
                string fullCommand = title.Substring("rhino-bridge:".Length);
                // Example: "rhino-bridge:logUserAgent?abc%20def" gives command "logUserAgent" and
                // query "?abc%20def"; without a '?' the query stays empty. The query keeps its
                // '?', which ParseQueryString and the handlers strip.
                string command = fullCommand;
                string query = string.Empty;
                
                int queryIndex = fullCommand.IndexOf('?');
                if (queryIndex != -1) {
                    command = fullCommand.Substring(0, queryIndex);
                    query = fullCommand.Substring(queryIndex);
                }

                // Execute the command on the Rhino UI thread
                Application.Instance.AsyncInvoke(() =>
                {
                    // Dispatched on a later UI tick rather than inside the title event.
                    HandleCommand(command, query);
                });
            }
        }

        // Bridge requests are only taken from pages served by SITE_URL.
        private bool IsOnSite()
        {
            // Compares the scheme, host and port of the current address with SITE_URL, ignoring
            // case; the path plays no part. A null or relative address fails, and so does the same
            // host under a different scheme or port.
            Uri current = webView?.Url;
            if (current == null || !current.IsAbsoluteUri)
                return false;
            return Uri.Compare(current, new Uri(SITE_URL), UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Runs on every completed navigation, including reloads. It marks the view ready, retries
        /// the deferred WebView2 setup and injects the bridge script again, because a new document
        /// starts without it. It nudges when the panel is already visible, and in DebugMode it also
        /// injects probes that report back through the direct title form.
        /// </summary>
        private void OnDocumentLoaded(object sender, WebViewLoadedEventArgs e)
        {
            _webViewReady = true;
            _documentLoadedAt = DateTime.Now;
            // Milliseconds since construction; after ReloadWebView this still counts from the
            // panel's construction.
            var loadDelay = (_documentLoadedAt.Value - _constructedAt).TotalMilliseconds;
            DebugLog($"DocumentLoaded: loadTime={loadDelay:F0}ms, " +
                $"size={webView.Size.Width}x{webView.Size.Height}, " +
                $"Visible={webView.Visible}");

            // Diag: deferred environment log (CoreWebView2 wasn't ready at first attach)
            if (_needsDeferredEnvLog)
            {
                try
                {
                    // Read from the current view, so after ReloadWebView this is the new view's
                    // control.
                    var controlObject = webView.ControlObject;
                    var cwv2Prop = controlObject?.GetType().GetProperty("CoreWebView2");
                    var cwv2 = cwv2Prop?.GetValue(controlObject);
                    LogCoreWebView2Details(cwv2);
                }
                catch (Exception ex)
                {
                    DebugLog($"Deferred env log error: {ex.Message}");
                }
            }

            // WebGL + pixel probe, reported back through the title channel.
            if (DebugMode)
                webView.ExecuteScript(@"
                    (function() {
                        var c = document.createElement('canvas');
                        var gl = c.getContext('webgl') || c.getContext('experimental-webgl');
                        var info = 'no-webgl';
                        if (gl) {
                            var ext = gl.getExtension('WEBGL_debug_renderer_info');
                            info = ext ? gl.getParameter(ext.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER);
                        }
                        document.title = 'rhino-bridge:logDebug?gpu=' + encodeURIComponent(info)
                            + '&dpr=' + window.devicePixelRatio
                            + '&innerSize=' + window.innerWidth + 'x' + window.innerHeight
                            + '&hwConcurrency=' + navigator.hardwareConcurrency;
                    })();
                ");

            // Deferred WebView2 clipboard permission setup (if initial try failed)
            TryDeferredClipboardSetup();

            // Injected on every load; assigning window.DorrenoBridge replaces any earlier bridge
            // object in the same document.
            InjectRhinoBridge();
            
            // Log the user agent once per panel instance
            if (DebugMode && !_hasLoggedUserAgent)
            {
                // The flag is set before the probe runs, so the probe runs at most once per
                // instance even if it fails.
                _hasLoggedUserAgent = true;
                webView.ExecuteScript("document.title = 'rhino-bridge:logUserAgent?' + encodeURIComponent(navigator.userAgent);");
            }

            // If the panel is already visible, nudge now that the WebView is ready.
            if (_firstPanelShownAt.HasValue)
            {
                DebugLog("DocumentLoaded: panel was already shown, nudging now");
                NudgeWebView();
            }
        }

        /// <summary>
        /// Builds the page side of the bridge, fills in the two version placeholders and runs it.
        /// The page announces the finished bridge with a bridgeReady event.
        /// </summary>
        private void InjectRhinoBridge()
        {
            // Each request family keeps at most one pending promise in _pending, with an id and a
            // timeout timer; _settle clears the timer and drops replies whose id does not match.
            // Saves queue instead of failing: up to 8 can wait, each with a 110 s budget counted
            // from the call, and a queued save with under 5 s left is rejected without running.
            // Requests go into _outbox and the title rings, then rings again every second until
            // Rhino empties the outbox. Payloads are JSON in url-safe base64, so '+', '/' and '='
            // never clash with query syntax.
            string bridgeScript = @"
(function() {
    // Prevent ESC key from closing the panel when WebView has focus
    document.addEventListener('keydown', function(e) {
        if (e.key === 'Escape' || e.keyCode === 27) {
            e.preventDefault();
            e.stopPropagation();
            e.stopImmediatePropagation();
            return false;
        }
    }, true); // Use capture phase to catch it early

    window.DorrenoBridge = {
        isBridged: true,
        hostApplication: 'Rhino',
        version: '__DORRENO_PLUGIN_VERSION__',
        hostVersion: '__DORRENO_HOST_VERSION__',
        supportedCommands: ['runScript','importGlb','importSvg','captureViewport','captureSvg','readConsole','downloadImage','grasshopperApi'],
        _nextId: 0,
        _pending: {},
        // Saves are the one family with genuinely concurrent callers: a canvas
        // can run several rhino-python nodes at once, and the agent can fire a
        // run_rhino_command while one of them is still going. They still must
        // not overlap — Rhino runs one script at a time — so extra saves queue
        // here instead of being rejected outright.
        _saveQueue: [],

        // One in-flight request per family ('load','save','screenshot',
        // 'svgExport','console','grasshopper'). _begin stores the promise with
        // its timeout timer; _settle is the single resolve/reject/timeout path.
        // It clears the timer (a stale timer must not reject the NEXT request)
        // and ignores responses whose id no longer matches (a late reply from a
        // request that already timed out must not satisfy a newer one).
        _begin: function(name, timeoutMs, timeoutMsg, resolve, reject) {
            var id = ++this._nextId;
            var self = this;
            this._pending[name] = {
                id: id,
                resolve: resolve,
                reject: reject,
                timer: setTimeout(function() {
                    self._settle(name, id, timeoutMsg, null);
                }, timeoutMs)
            };
            return id;
        },
        _settle: function(name, id, error, value) {
            var p = this._pending[name];
            if (!p) return;
            if (id !== undefined && id !== null && p.id !== id) {
                console.warn('Ignoring stale ' + name + ' response (id ' + id + ', expected ' + p.id + ')');
                return;
            }
            clearTimeout(p.timer);
            delete this._pending[name];
            if (error) p.reject(new Error(error)); else p.resolve(value);
            // Every save outcome lands here — resolve, reject and timeout alike
            // — so this is the only place the queue can safely be drained from.
            // Settling first is deliberate: resolve/reject only schedule the
            // caller's continuation, so the next save dispatches immediately.
            if (name === 'save') this._drainSave();
        },

        // Url-safe base64 of a UTF-8 string
        _toBase64: function(str) {
            var bytes = new TextEncoder().encode(str);
            var binary = '';
            for (var i = 0; i < bytes.length; i++) {
                binary += String.fromCharCode(bytes[i]);
            }
            return btoa(binary).replace(/\+/g, '-').replace(/\//g, '_').replace(/=/g, '');
        },

        // Requests wait here until Rhino takes them with ExecuteScriptAsync.
        // document.title is only a doorbell: Mac WebKit reports the latest
        // title rather than each change, so data sent through it got lost.
        _outbox: [],
        _ringCount: 0,
        _ringTimer: null,

        _enqueue: function(command, query) {
            this._outbox.push({ command: command, query: query ? '?' + query : '' });
            this._ring();
        },

        // A ring can be merged with another title change and never seen, so
        // keep ringing until Rhino has emptied the outbox.
        _ring: function() {
            var self = this;
            document.title = 'rhino-bridge-ring:' + (++this._ringCount);
            if (this._ringTimer) return;
            this._ringTimer = setInterval(function() {
                if (!self._outbox.length) {
                    clearInterval(self._ringTimer);
                    self._ringTimer = null;
                    return;
                }
                document.title = 'rhino-bridge-ring:' + (++self._ringCount);
            }, 1000);
        },

        _takeOutbox: function() {
            if (!this._outbox.length) return '';
            var items = this._outbox;
            this._outbox = [];
            return this._toBase64(JSON.stringify(items));
        },

        _sendCommand: function(command, data) {
            this._enqueue(command, data);
        },

        _sendPayload: function(command, data, id) {
            this._enqueue(command, 'data=' + this._toBase64(JSON.stringify(data)) + '&id=' + id);
        },

        // --- LOAD ---
        loadFromBridge: function() {
            if (this._pending.load) {
                return Promise.reject(new Error('A load request is already in progress'));
            }
            console.log('Requesting data from Rhino...');
            var self = this;
            return new Promise(function(resolve, reject) {
                self._begin('load', 10000, 'Timeout waiting for Rhino load response', resolve, reject);
                self._sendCommand('loadFromBridge');
            });
        },
        _resolveLoad: function(data, id) {
            this._settle('load', id, null, data);
        },

        // --- SAVE ---
        // 110s: scripts can legitimately run for minutes (first-run pip
        // installs, long solves). Kept just under the server relay's 120s so
        // this specific error reaches the caller before the DO's generic
        // 'no client responded' timeout fires.
        //
        // The budget is measured from when the CALLER asked, not from dispatch.
        // A queued request that then started a fresh 110s run would routinely
        // outlive the relay, and Rhino would execute a script — creating real
        // geometry — after the caller had already been told it failed.
        _SAVE_BUDGET_MS: 110000,
        // Below this there isn't enough budget left to be worth starting.
        _SAVE_MIN_RUN_MS: 5000,
        // A backstop, not a target: without it an agent firing a node per
        // object builds a backlog that can only ever expire.
        _SAVE_MAX_QUEUE: 8,

        sendToBridge: function(data) {
            var self = this;
            var deadline = Date.now() + this._SAVE_BUDGET_MS;
            return new Promise(function(resolve, reject) {
                var start = function() {
                    var remaining = deadline - Date.now();
                    if (remaining < self._SAVE_MIN_RUN_MS) {
                        reject(new Error('Gave up waiting for earlier Rhino scripts to finish — this one was never run. Run fewer scripts at once.'));
                        self._drainSave();
                        return;
                    }
                    self._dispatchSave(data, remaining, resolve, reject);
                };
                if (!self._pending.save) {
                    start();
                    return;
                }
                if (self._saveQueue.length >= self._SAVE_MAX_QUEUE) {
                    reject(new Error('Too many Rhino scripts already queued (' + self._saveQueue.length + ') — this one was never run. Run them a few at a time.'));
                    return;
                }
                console.log('Rhino is busy — queueing save at position ' + (self._saveQueue.length + 1));
                self._saveQueue.push(start);
            });
        },
        _dispatchSave: function(data, timeoutMs, resolve, reject) {
            console.log('Saving data to Rhino...', data);
            var id = this._begin('save', timeoutMs, 'Timeout waiting for Rhino save response', resolve, reject);
            this._sendPayload('sendToBridge', data, id);
        },
        // Start the next queued save, if any. Only ever called once the current
        // one has settled, so exactly one save is ever in flight.
        _drainSave: function() {
            if (this._pending.save) return;
            var next = this._saveQueue.shift();
            if (next) next();
        },
        _resolveSave: function(result, id) {
            this._settle('save', id, null, result);
        },

        // --- SCREENSHOT ---
        captureViewport: function() {
            if (this._pending.screenshot) {
                return Promise.reject(new Error('A viewport capture is already in progress'));
            }
            console.log('Requesting viewport screenshot from Rhino...');
            var self = this;
            return new Promise(function(resolve, reject) {
                // 30s: keep aligned with the server relay's captureViewport timeout.
                // The id travels with the request so Rhino echoes it back: a
                // capture that timed out here and finished late in Rhino must
                // not be handed to the NEXT capture as if it were fresh.
                var id = self._begin('screenshot', 30000, 'Timeout waiting for Rhino screenshot response', resolve, reject);
                self._sendCommand('captureViewport', 'id=' + id);
            });
        },
        _resolveScreenshot: function(base64Image, id) {
            console.log('Resolving screenshot promise (length: ' + base64Image.length + ', id ' + id + ')');
            this._settle('screenshot', id, null, { base64Image: base64Image });
        },

        // --- EXPORT SVG ---
        captureSvg: function() {
            if (this._pending.svgExport) {
                return Promise.reject(new Error('An SVG export is already in progress'));
            }
            console.log('Requesting SVG export from Rhino...');
            var self = this;
            return new Promise(function(resolve, reject) {
                self._begin('svgExport', 20000, 'Timeout waiting for Rhino SVG export response', resolve, reject);
                self._sendCommand('captureSvg');
            });
        },
        _resolveSvgExport: function(svgContent, id) {
            this._settle('svgExport', id, null, { svgContent: svgContent });
        },

        // --- READ CONSOLE ---
        readConsole: function(lines) {
            if (this._pending.console) {
                return Promise.reject(new Error('A console read is already in progress'));
            }
            lines = lines || 50;
            console.log('Requesting last ' + lines + ' console lines from Rhino...');
            var self = this;
            return new Promise(function(resolve, reject) {
                self._begin('console', 10000, 'Timeout waiting for Rhino console response', resolve, reject);
                self._sendCommand('readConsole', 'lines=' + lines);
            });
        },
        _resolveConsole: function(text, id) {
            this._settle('console', id, null, text);
        },

        // --- DOWNLOAD IMAGE ---
        downloadImage: function(url, filename) {
            filename = filename || 'image.png';
            console.log('Requesting native image download from Rhino: ' + filename);
            var encodedUrl = encodeURIComponent(url);
            var encodedName = encodeURIComponent(filename);
            this._sendCommand('downloadImage', 'url=' + encodedUrl + '&filename=' + encodedName);
        },

        // --- GRASSHOPPER API ---
        grasshopperApi: function(request) {
            if (this._pending.grasshopper) {
                return Promise.reject(new Error('A Grasshopper API request is already in progress'));
            }
            console.log('Sending Grasshopper API request:', request.action);
            var self = this;
            return new Promise(function(resolve, reject) {
                // 110s: just under the server relay's 120s (see sendToBridge)
                var id = self._begin('grasshopper', 110000, 'Timeout waiting for Grasshopper API response', resolve, reject);
                self._sendPayload('grasshopperApi', request, id);
            });
        },
        _resolveGrasshopper: function(data, id) {
            console.log('Resolving Grasshopper API promise');
            this._settle('grasshopper', id, null, data);
        },

        // --- GENERIC ERROR HANDLER ---
        _rejectPromise: function(promiseName, message, id) {
            console.error('Rhino reported an error for ' + promiseName + ':', message);
            this._settle(promiseName, id, message || 'Unknown bridge error', null);
        }
    };
    
    var event = new CustomEvent('bridgeReady', { detail: {
        version: '1.2',
        pluginVersion: window.DorrenoBridge.version,
        hostVersion: window.DorrenoBridge.hostVersion
    } });
    window.dispatchEvent(event);
    console.log('Dorreno bridge initialized (plugin ' + window.DorrenoBridge.version + ', Rhino ' + window.DorrenoBridge.hostVersion + ')');
})();
";
            // The placeholders sit inside single-quoted JS strings, so both values pass through
            // JsString first.
            bridgeScript = bridgeScript
                .Replace("__DORRENO_PLUGIN_VERSION__", JsString(PluginVersion))
                .Replace("__DORRENO_HOST_VERSION__", JsString(RhinoApp.Version.ToString()));
            
            // ExecuteScript does not wait for a result.
            webView.ExecuteScript(bridgeScript);
        }

        private static string PluginVersion
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Makes a value safe inside a single-quoted JS literal. Backslashes are doubled first so
        /// the later escapes are not doubled again; quotes are escaped, carriage returns dropped
        /// and line feeds turned into spaces. Example: a'b\c becomes a\'b\\c. Null or empty input
        /// gives "unknown".
        /// </summary>
        private static string JsString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "unknown";
            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "")
                .Replace("\n", " ");
        }

        /// <summary>
        /// Entry point for every request, from the outbox and from direct titles. Save and
        /// Grasshopper requests that meet a running command cancel it and are deferred through
        /// RunWhenRhinoFree; every other request goes straight to DispatchCommand. The title is
        /// reset whatever happens.
        /// </summary>
        private void HandleCommand(string command, string query)
        {
            try
            {
                // A bridge request that meets a busy Rhino cancels the active
                // command and waits until Rhino is free.
                if ((command == "sendToBridge" || command == "grasshopperApi") && global::Rhino.Commands.Command.InCommand())
                {
                    // The id is read now so that a deferred failure can still reject the right
                    // pending promise.
                    Dictionary<string, string> q = ParseQueryString(query);
                    string busyRequestId = q.ContainsKey("id") ? q["id"] : null;
                    // These names must match the page's family names, or _rejectPromise settles
                    // nothing.
                    string busyOp = command == "grasshopperApi" ? "grasshopper" : "save";
                    // Copies for the closures, which run on a later timer tick.
                    string busyCommand = command, busyQuery = query;
                    RhinoApp.WriteLine("[Dorreno] A Rhino command was waiting for input — cancelling it, then running the bridge request once Rhino is idle");
                    // The cancel is posted before polling starts; the deferred request then runs
                    // on the first tick that finds no command.
                    CancelActiveRhinoCommand();
                    RunWhenRhinoFree(busyOp,
                        () => DispatchCommand(busyCommand, busyQuery),
                        msg => SendErrorToJS(busyOp, msg, busyRequestId));
                    return;
                }
                DispatchCommand(command, query);
            }
            finally
            {
                // Runs even when the dispatch throws; the exception leaves this method after the
                // reset has been queued.
                ResetDocumentTitle();
            }
        }

        /// <summary>
        /// Runs work once Rhino has no command running, or reports why it never
        /// will after waiting about ten seconds.
        /// </summary>
        private void RunWhenRhinoFree(string operation, System.Action work, System.Action<string> onGiveUp)
        {
            // Polls every 0.25 s. For example, a command that clears 1.3 s after the start lets
            // the work run on the tick near 1.5 s; a command still active after 10 s is given up
            // on the first tick past that, around 10.25 s.
            DateTime waitStarted = DateTime.Now;
            UITimer timer = new UITimer();
            timer.Interval = 0.25;
            timer.Elapsed += (s, e) =>
            {
                bool busy = global::Rhino.Commands.Command.InCommand();
                bool timedOut = (DateTime.Now - waitStarted).TotalSeconds > 10;
                if (busy && !timedOut)
                    return;

                // The timer stops and leaves _pendingWaits before either callback runs, so the
                // work runs once.
                timer.Stop();
                _pendingWaits.Remove(timer);

                // Timed out while still busy, so only the give-up path runs.
                if (busy)
                {
                    RhinoApp.WriteLine("[Dorreno] Command still active after cancel — abandoning deferred " + operation + " request");
                    onGiveUp("Rhino is still waiting for input. A prompt or dialog is open — it may be hidden behind the Grasshopper window. Answer or close it, then retry.");
                    return;
                }

                // Exceptions from the work are also reported through onGiveUp, so the page still
                // receives a rejection.
                try { work(); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[Dorreno] Deferred " + operation + " request failed: " + ex.Message);
                    onGiveUp(ex.Message);
                }
            };
            // Tracked so that DisposeWebView can stop it.
            _pendingWaits.Add(timer);
            timer.Start();
        }

        /// <summary>
        /// Returns the first "PYTHON ERROR:" line the script wrapper printed, as a
        /// failure message, or null when there is none.
        /// </summary>
        private static string FirstPythonError(string consoleOutput)
        {
            if (string.IsNullOrEmpty(consoleOutput))
                return null;
            // Only the first marker counts, and it is the one both Python wrappers print. Example:
            // "PYTHON ERROR: name 'x' is not defined\nTraceback..." yields "Python script raised:
            // name 'x' is not defined (see console output for the traceback)".
            int at = consoleOutput.IndexOf("PYTHON ERROR: ", StringComparison.Ordinal);
            if (at < 0)
                return null;
            // The message ends at the first CR or LF; without one it runs to the end of the text.
            int eol = consoleOutput.IndexOfAny(new[] { '\r', '\n' }, at);
            string msg = eol < 0 ? consoleOutput.Substring(at) : consoleOutput.Substring(at, eol - at);
            return "Python script raised: " + msg.Substring("PYTHON ERROR: ".Length).Trim()
                + " (see console output for the traceback)";
        }

        private static string LeadingCommandName(string script)
        {
            // Split with a count of 2 stops after the first separator, so only the first token
            // comes out whole.
            string firstToken = (script ?? "")
                .TrimStart()
                .Split(new[] { ' ', '\t', '\r', '\n' }, 2)[0];
            // _Foo / !-Foo / -Foo all name the command Foo.
            firstToken = firstToken.TrimStart('!', '_', '-');
            // Only count it when the whole first token is letters or digits, so
            // file paths and other input pass straight through to RunScript.
            if (firstToken.Length > 0 && firstToken.All(c => char.IsLetterOrDigit(c)))
                return firstToken;
            return null;
        }

        /// <summary>
        /// Returns why this is not a command Rhino can run, or null when scripting
        /// should proceed.
        /// </summary>
        private static string DescribeUnknownCommand(string script)
        {
            // Anything LeadingCommandName does not recognise runs without this check.
            string name = LeadingCommandName(script);
            if (name == null)
                return null;
            // Looked up by English name; Guid.Empty means not found, and the checks below then
            // search the name lists and the aliases.
            if (global::Rhino.Commands.Command.LookupCommandId(name, true) != Guid.Empty)
                return null;
            string[] all;
            try
            {
                // Reading the tables can throw; in that case the script runs unchecked rather than
                // being reported with a guessed reason.
                all = AllCommandNames();
                if (all.Contains(name, StringComparer.OrdinalIgnoreCase))
                    return null;
                if (global::Rhino.ApplicationSettings.CommandAliasList.IsAlias(name))
                    return null;
            }
            catch (Exception ex)
            {
                // Better to leave the failure vague than to invent a wrong one.
                DebugLog("Could not read the Rhino command tables: " + ex.Message);
                return null;
            }
            // Reuses the list read above, e.g. "'Lin' is not a command in this Rhino — nothing was
            // run. Did you mean: Line?".
            List<string> suggestions = SuggestCommands(name, all);
            string hint = suggestions.Count > 0
                ? " Did you mean: " + string.Join(", ", suggestions) + "?"
                : " Check the exact spelling in Rhino's command line.";
            return "'" + name + "' is not a command in this Rhino — nothing was run." + hint;
        }

        /// <summary>
        /// All command names: canonical English names, then aliases.
        /// </summary>
        private static string[] AllCommandNames()
        {
            // Null arrays are treated as empty, so Concat never receives null.
            string[] canonical = global::Rhino.Commands.Command.GetCommandNames(true, false) ?? new string[0];
            string[] aliases = global::Rhino.ApplicationSettings.CommandAliasList.GetNames() ?? new string[0];
            // Canonical names come first, so they win ties in the stable orderings of
            // SuggestCommands.
            return canonical.Concat(aliases).ToArray();
        }

        /// <summary>
        /// Up to five closest real commands: prefix matches first, then
        /// substring matches, then small edit distances.
        /// </summary>
        private static List<string> SuggestCommands(string name, string[] all)
        {
            // The running result shared by all three passes.
            var picked = new List<string>();
            // Adds candidates in their given order until five are held, skipping any name already
            // picked regardless of case.
            Action<IEnumerable<string>> addUpTo5 = candidates =>
            {
                foreach (var c in candidates)
                {
                    if (picked.Count >= 5)
                        break;
                    if (!picked.Contains(c, StringComparer.OrdinalIgnoreCase))
                        picked.Add(c);
                }
            };

            // Pass 1: names starting with the typed text, shortest first. With all = {Line,
            // Polyline}, "Lin" picks Line here.
            addUpTo5(all.Where(c => c.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(c => c.Length));

            // Pass 2 runs only for typed names of 4 or more characters. It takes containment in
            // either direction and puts the closest length first; "Lin", with 3 characters, skips
            // it.
            if (picked.Count < 5 && name.Length >= 4)
            {
                addUpTo5(all.Where(c => c.Length >= 4
                         && (c.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0))
                        .OrderBy(c => Math.Abs(c.Length - name.Length)));
            }

            if (picked.Count < 5)
            {
                // The allowed number of edits grows with length: name.Length / 3, clamped to 1..4.
                // For example "Lin" allows 1, "Fillit" allows 2 and a 15-letter name allows 4.
                int tolerance = Math.Max(1, Math.Min(4, name.Length / 3));
                string lower = name.ToLowerInvariant();
                // Compared in lower case. EditDistance answers tolerance+1 for pairs that cannot
                // qualify, so the Where drops them; ties go to the shorter name.
                addUpTo5(all.Select(c => new { Name = c, Distance = EditDistance(lower, c.ToLowerInvariant(), tolerance) })
                            .Where(c => c.Distance <= tolerance)
                            .OrderBy(c => c.Distance)
                            .ThenBy(c => c.Name.Length)
                            .Select(c => c.Name));
            }

            return picked;
        }

        /// <summary>Levenshtein distance, abandoning (and reporting cap+1) once a row's best cell exceeds <paramref name="cap"/>.</summary>
        private static int EditDistance(string a, string b, int cap)
        {
            // Lengths further apart than cap need more than cap insertions. With cap 2, "abc" and
            // "abcdef" return 3 without building any rows.
            if (Math.Abs(a.Length - b.Length) > cap)
                return cap + 1;

            // Two rolling rows: previous holds row i-1 and current holds row i. previous starts as
            // 0..b.Length, the cost of building each prefix of b from nothing.
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                // rowBest is the row minimum. No later row can go below it, so once it passes cap
                // the final answer must too.
                int rowBest = current[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // Deletion, insertion, or substitution/match. Example: for "fillit" and
                    // "fillet" every row keeps the shared prefix, and the one substitution of i by
                    // e gives 1.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    if (current[j] < rowBest) rowBest = current[j];
                }
                if (rowBest > cap)
                    return cap + 1;
                // Copied rather than swapped; after the last row, previous holds the answer. An
                // empty a skips the loop and returns b.Length.
                Array.Copy(current, previous, current.Length);
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Builds the failure text for a script that stopped at a prompt. The command name comes
        /// from the last entry of Rhino's command stack, then from the script's first token, and
        /// otherwise falls back to "The command"; errors reading the stack only go to DebugLog.
        /// </summary>
        private static string DescribePendingPrompt(string script)
        {
            string name = null;
            try
            {
                Guid[] stack = global::Rhino.Commands.Command.GetCommandStack();
                if (stack != null && stack.Length > 0)
                    name = global::Rhino.Commands.Command.LookupCommandName(stack[stack.Length - 1], true);
            }
            catch (Exception ex)
            {
                DebugLog("Could not read the Rhino command stack: " + ex.Message);
            }
            name = name ?? LeadingCommandName(script) ?? "The command";
            return "'" + name + "' is waiting for input — it needs objects selected (or "
                + "a point picked) that the script never supplied, so it stopped at a "
                + "prompt. The prompt has been cancelled and any earlier commands in "
                + "the script did run. Select the objects first with a selection "
                + "command (e.g. _-SelAll, _-SelLayer \"name\", _-SelLast) and then run "
                + "the command, or use a scripted variant that takes its input on the "
                + "command line.";
        }

        /// <summary>
        /// Tries two ways of cancelling. It calls PostCancelEvent, found by reflection, for the
        /// active document when both exist, and then always sends "!" as keystrokes with Enter. The
        /// reflection lookup runs once per process, and a missing method leaves only the keystroke.
        /// </summary>
        private static void CancelActiveRhinoCommand()
        {
            if (!_postCancelEventResolved)
            {
                _postCancelEventResolved = true;
                try
                {
                    // Looks for a public static PostCancelEvent taking a single uint; any other
                    // signature yields null.
                    _postCancelEvent = typeof(RhinoApp).GetMethod(
                        "PostCancelEvent",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                        null,
                        new[] { typeof(uint) },
                        null);
                }
                catch { _postCancelEvent = null; }
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (_postCancelEvent != null && doc != null)
            {
                try
                {
                    // The active document's runtime serial number is a uint, matching the
                    // parameter the lookup asked for.
                    _postCancelEvent.Invoke(null, new object[] { doc.RuntimeSerialNumber });
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[Dorreno] PostCancelEvent failed: " + ex.Message);
                }
            }

            // Sent even when PostCancelEvent succeeded.
            RhinoApp.SendKeystrokes("!", true);
        }

        /// <summary>
        /// Routes one request to its handler by exact, case-sensitive name; an unknown name is only
        /// written to the console. The title reset is queued whatever happens.
        /// </summary>
        private void DispatchCommand(string command, string query)
        {
            try
            {
                switch (command)
            {
                case "loadFromBridge":
                    HandleLoadFromRhino();
                    break;

                case "sendToBridge":
                    HandleSaveToRhino(query);
                    break;

                case "captureViewport":
                    HandleCaptureViewport(query);
                    break;

                case "captureSvg":
                    HandleExportSelectedAsSvg();
                    break;

                case "readConsole":
                    HandleReadConsole(query);
                    break;

                case "downloadImage":
                    HandleDownloadImage(query);
                    break;

                case "grasshopperApi":
                    HandleGrasshopperApi(query);
                    break;

                case "logUserAgent":
                    // Example: query "?abc%20def" becomes "abc def". The probe encodes with
                    // encodeURIComponent, and ParseQueryString is not used here.
                    string ua = Uri.UnescapeDataString(query.TrimStart('?'));
                    RhinoApp.WriteLine("[Dorreno] WebView: " + ua);
                    ResetDocumentTitle();
                    break;

                case "logDebug":
                    // Decoded the same way as the user-agent probe, and written only in DebugMode.
                    string info = Uri.UnescapeDataString(query.TrimStart('?'));
                    DebugLog("Browser info: " + info);
                    ResetDocumentTitle();
                    break;

                default:
                    RhinoApp.WriteLine("Unknown command: " + command);
                    break;
            }
            }
            finally
            {
                ResetDocumentTitle();
            }
        }

        /// <summary>
        /// Resolves the console promise with the last lines joined by "\n". No id is sent, so the
        /// page's _settle accepts the reply without its stale check. A missing lines value keeps
        /// 50; an unparsable one becomes 0, because TryParse writes 0 on failure.
        /// </summary>
        private void HandleReadConsole(string query)
        {
            try
            {
                var q = ParseQueryString(query);
                int lines = 50;
                if (q.ContainsKey("lines"))
                {
                    int.TryParse(q["lines"], out lines);
                }
                
                var consoleLines = ConsoleBuffer.GetLastLines(lines);
                var fullText = string.Join("\n", consoleLines);
                
                // We resolve the JS promise with the text
                string escapedText = JsonConvert.SerializeObject(fullText);
                // The text is JSON-serialised, which makes it a valid JS string literal with
                // quotes and newlines escaped.
                string script = "window.DorrenoBridge._resolveConsole(" + escapedText + ");";
                
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    webView.ExecuteScript(script);
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error reading console: " + ex.Message);
                SendErrorToJS("console", ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget: no promise waits on it and failures only reach the console. The page
        /// encoded url and filename with encodeURIComponent, and ParseQueryString does not decode,
        /// so both are unescaped here. The dialog runs synchronously on the UI thread and the
        /// download runs on the thread pool.
        /// </summary>
        private void HandleDownloadImage(string query)
        {
            try
            {
                var q = ParseQueryString(query);
                if (!q.ContainsKey("url"))
                {
                    RhinoApp.WriteLine("[Dorreno] downloadImage: missing 'url' parameter");
                    return;
                }

                string imageUrl = Uri.UnescapeDataString(q["url"]);
                string defaultFileName = q.ContainsKey("filename") ? Uri.UnescapeDataString(q["filename"]) : "image.png";

                DebugLog($"downloadImage: url={imageUrl}, filename={defaultFileName}");

                // Example: "photo.JPG" gives ".jpg" for the filter; "image" has no extension and
                // gets ".png".
                string ext = Path.GetExtension(defaultFileName).ToLowerInvariant();
                if (string.IsNullOrEmpty(ext)) ext = ".png";

                var saveDialog = new SaveFileDialog
                {
                    Title = "Save Image",
                    FileName = defaultFileName
                };
                saveDialog.Filters.Add(new FileFilter("Image Files", ext));

                // Invoke blocks until the dialog is closed.
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    if (saveDialog.ShowDialog(null) == DialogResult.Ok)
                    {
                        string savePath = saveDialog.FileName;
                        if (!Path.HasExtension(savePath))
                        {
                            // A name typed without an extension gets the filter's extension, e.g.
                            // "render" becomes "render.png".
                            savePath += ext;
                        }

                        DebugLog($"downloadImage: User selected save path: {savePath}");

                        // Execute download on background thread
                        Task.Run(async () =>
                        {
                            try
                            {
                                DebugLog($"downloadImage: Starting download from {imageUrl}...");
                                // DownloadFileTaskAsync writes straight to the chosen path. Its
                                // errors, including a malformed URL, are caught below and logged.
                                using (var client = new System.Net.WebClient())
                                {
                                    await client.DownloadFileTaskAsync(new Uri(imageUrl), savePath);
                                }
                                
                                var fileInfo = new FileInfo(savePath);
                                DebugLog($"downloadImage: Saved {fileInfo.Length} bytes to {savePath}");
                                RhinoApp.WriteLine($"[Dorreno] Image saved to: {savePath}");
                            }
                            catch (Exception ex)
                            {
                                DebugLog($"downloadImage: Download failed — {ex.GetType().Name}: {ex.Message}");
                                RhinoApp.WriteLine($"[Dorreno] Failed to download image: {ex.Message}");
                            }
                        });
                    }
                    else
                    {
                        DebugLog("downloadImage: User canceled save dialog.");
                    }
                });
            }
            catch (Exception error)
            {
                DebugLog($"downloadImage: Error — {error.GetType().Name}: {error.Message}");
                RhinoApp.WriteLine($"[Dorreno] Error handling downloadImage: {error.Message}");
            }
        }

        private void HandleCaptureViewport(string query)
        {
            // Parsed outside the try so that every error path can echo the id.
            Dictionary<string, string> q = ParseQueryString(query);
            string requestId = q.ContainsKey("id") ? q["id"] : null;
            try
            {
                // A running command is cancelled and the capture deferred rather than taken in the
                // middle of the command.
                if (global::Rhino.Commands.Command.InCommand())
                {
                    RhinoApp.WriteLine("[Dorreno] Active command detected before capture — cancelling first");
                    CancelActiveRhinoCommand();
                    DeferCaptureUntilIdle(requestId);
                    return;
                }

                DoCaptureViewport(requestId);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error capturing viewport: " + ex.Message);
                SendErrorToJS("screenshot", ex.Message, requestId);
            }
        }

        /// <summary>
        /// True while one deferred capture waits in RunWhenRhinoFree; a second deferred request is
        /// rejected at once.
        /// </summary>
        private bool _capturePending;

        /// <summary>
        /// Runs the capture once the cancelled command has cleared. Only one
        /// deferred capture may wait at a time.
        /// </summary>
        private void DeferCaptureUntilIdle(string requestId)
        {
            if (_capturePending)
            {
                SendErrorToJS("screenshot", "A previous viewport capture is still waiting for Rhino to become idle. Retry in a few seconds.", requestId);
                return;
            }
            // Both callbacks clear the flag before doing anything else, so a failed capture cannot
            // leave it set.
            _capturePending = true;
            RunWhenRhinoFree("screenshot", () =>
            {
                _capturePending = false;
                DoCaptureViewport(requestId);
            }, msg =>
            {
                _capturePending = false;
                SendErrorToJS("screenshot", msg, requestId);
            });
        }

        /// <summary>
        /// Throws when there is no document, no view or no bitmap. When called directly,
        /// HandleCaptureViewport reports the error; in the deferred path it reaches the page
        /// through RunWhenRhinoFree's onGiveUp.
        /// </summary>
        private void DoCaptureViewport(string requestId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                throw new InvalidOperationException("No active document");
            var activeView = doc.Views.ActiveView;
            if (activeView == null)
                throw new InvalidOperationException("No active view");

            // Recover a view left with redraw disabled and repaint before capturing.
            RestoreViewportRedraw(doc);
            // Lets Rhino process pending work, including the redraw just requested, before the
            // capture.
            RhinoApp.Wait();
            using (var bitmap = CaptureViewFresh(activeView))
            {
                if (bitmap == null)
                    throw new InvalidOperationException("Failed to capture viewport");

                string base64;
                using (var ms = new System.IO.MemoryStream())
                {
                    // The PNG bytes become base64, which is then JSON-serialised into a JS string
                    // literal.
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    base64 = Convert.ToBase64String(ms.ToArray());
                }

                string escaped = JsonConvert.SerializeObject(base64);
                // JsIdArg appends the request id so a late capture cannot settle a newer one; a
                // failed delivery becomes a rejection carrying the same id.
                SendScriptToJS(
                    "window.DorrenoBridge._resolveScreenshot(" + escaped + JsIdArg(requestId) + ");",
                    "the screenshot",
                    msg => SendErrorToJS("screenshot", msg, requestId));
            }
        }

        /// <summary>
        /// Captures the view with ViewCapture, falling back to the view's own
        /// capture when that returns nothing or fails.
        /// </summary>
        private static System.Drawing.Bitmap CaptureViewFresh(global::Rhino.Display.RhinoView view)
        {
            // The client area sets the capture size. A zero width or height skips ViewCapture and
            // uses the view's own capture.
            System.Drawing.Size size = view.ClientRectangle.Size;
            if (size.Width > 0 && size.Height > 0)
            {
                try
                {
                    // Captures at screen size with grid and axes, an opaque background and no
                    // realtime render passes.
                    var capture = new global::Rhino.Display.ViewCapture
                    {
                        Width = size.Width,
                        Height = size.Height,
                        ScaleScreenItems = false,
                        DrawAxes = true,
                        DrawGrid = true,
                        DrawGridAxes = true,
                        TransparentBackground = false,
                        RealtimeRenderPasses = 0
                    };
                    System.Drawing.Bitmap bitmap = capture.CaptureToBitmap(view);
                    if (bitmap != null)
                        return bitmap;
                    RhinoApp.WriteLine("[Dorreno] ViewCapture returned nothing — falling back to view capture");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[Dorreno] ViewCapture failed (" + ex.Message + ") — falling back to view capture");
                }
            }
            // Reached after a null result, a failure or an empty client area. It may itself return
            // null, which DoCaptureViewport turns into an error.
            return view.CaptureToBitmap();
        }

        /// <summary>
        /// Writes the whole active document to a temporary .svg file, reads it back, deletes the
        /// file and resolves the svgExport promise with the text. The selection is cleared before
        /// and after the export. No id is sent, so the page skips its stale check; every failure
        /// rejects svgExport.
        /// </summary>
        private void HandleExportSelectedAsSvg()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    throw new InvalidOperationException("No active document");

                // Export everything regardless of selection
                RhinoApp.WriteLine($"Exporting all objects");

                // Unselect all objects before export to ensure no selection artifacts in SVG
                doc.Objects.UnselectAll();
                // Redraw viewport to reflect the unselection visually (and flush any selection highlights)
                doc.Views.Redraw();

                // Create temp file path
                string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".svg");

                // Both the return value and the file's existence are checked, but only after the
                // selection has been cleared again.
                bool ok = RhinoDoc.ActiveDoc.Export(tempFile);
                
                // Unselect all objects after export to restore a clean state for the user
                doc.Objects.UnselectAll();
                // Redraw viewport to reflect the unselection visually (and flush any selection highlights)
                doc.Views.Redraw();
                
                if (!ok || !File.Exists(tempFile))
                    throw new InvalidOperationException("SVG export failed. The -Export command may have been cancelled or failed.");

                string svgContent = File.ReadAllText(tempFile);
                RhinoApp.WriteLine($"SVG exported successfully (length: {svgContent.Length} chars)");

                // Clean up temp file
                try
                {
                    // A delete failure only warns, since the content has already been read.
                    File.Delete(tempFile);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Warning: Could not delete temp file: " + ex.Message);
                }

                // Serialize and send to bridge
                string escaped = JsonConvert.SerializeObject(svgContent);
                // Sent without an id, like the other single-shot replies.
                SendScriptToJS(
                    "window.DorrenoBridge._resolveSvgExport(" + escaped + ");",
                    "the SVG",
                    msg => SendErrorToJS("svgExport", msg));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error exporting SVG: " + ex.Message);
                SendErrorToJS("svgExport", ex.Message);
            }
        }

        /// <summary>
        /// Delivers a completion to the page, and reports it when the delivery fails.
        /// </summary>
        private void SendScriptToJS(string script, string what, System.Action<string> onFail)
        {
            // Three hops: the call is queued on the UI thread, the script's result is seen in a
            // thread-pool continuation, and any failure is brought back to the UI thread before
            // logging and onFail. A successful delivery produces no message.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                webView.ExecuteScriptAsync(script).ContinueWith(t =>
                {
                    if (!t.IsFaulted)
                        return;
                    string msg = t.Exception.GetBaseException().Message;
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        RhinoApp.WriteLine("[Dorreno] Could not send " + what + " to Dorreno: " + msg);
                        onFail?.Invoke("Rhino could not send " + what + " to Dorreno: " + msg);
                    });
                });
            });
        }

        /// <summary>
        /// Resolves the load promise with the active document's name, the selected object ids and a
        /// timestamp; no id is sent. The serialised object is inserted directly as the JS argument,
        /// since JSON is a valid JS expression.
        /// </summary>
        private void HandleLoadFromRhino()
        {
            try
            {
                RhinoApp.WriteLine("=== HandleLoadFromRhino START ===");
                
                var data = GetRhinoData();
                string json = JsonConvert.SerializeObject(data);
            
                string script = string.Format("window.DorrenoBridge._resolveLoad({0});", json);
                RhinoApp.WriteLine("Executing script on UI thread...");

                Eto.Forms.Application.Instance.AsyncInvoke(() => 
                {
                    try
                    {
                        webView.ExecuteScript(script);
                        RhinoApp.WriteLine("Script executed successfully");
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Error in AsyncInvoke: " + ex.Message);
                    }
                });
                RhinoApp.WriteLine("=== HandleLoadFromRhino END ===");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error loading from Rhino: " + ex.Message);
                RhinoApp.WriteLine("Stack trace: " + ex.StackTrace);
                SendErrorToJS("load", ex.Message);
            }
        }

        /// <summary>
        /// Accepts "?data=&lt;url-safe base64 JSON&gt;&amp;id=N", the form the page sends, or raw
        /// JSON text when there is no leading '?'. The decoded JSON becomes a dictionary for
        /// ProcessSaveData. Any failure rejects the save with whatever id was read so far.
        /// </summary>
        private void HandleSaveToRhino(string data)
        {
            string requestId = null;
            try
            {
                string decodedData;
                if (data != null && data.StartsWith("?"))
                {
                    var q = ParseQueryString(data);
                    if (q.ContainsKey("id")) requestId = q["id"];
                    if (!q.ContainsKey("data")) throw new ArgumentException("No data provided in query");
                    decodedData = BridgeEncoding.DecodeUrlSafeBase64(q["data"]);
                }
                else
                {
                    decodedData = data;
                }

                if (string.IsNullOrEmpty(decodedData)) throw new ArgumentException("No data provided");
                
                // Only top-level keys are kept; a JSON value that is not an object throws here and
                // rejects the save.
                var saveData = JsonConvert.DeserializeObject<Dictionary<string, object>>(decodedData);
                ProcessSaveData(saveData, requestId);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error in HandleSaveToRhino: " + ex.Message);
                SendErrorToJS("save", ex.Message, requestId);
            }
        }

        /// <summary>
        /// Chooses by the "type" key. The two imports resolve the save at once with a "starting"
        /// message and run in the background, so the page never learns their outcome. runScript
        /// runs synchronously and resolves with success, message and console_output. Other types,
        /// and requests without a type, go to SaveToRhino.
        /// </summary>
        private void ProcessSaveData(Dictionary<string, object> saveData, string requestId)
        {
            if (saveData.ContainsKey("type"))
            {
                string scriptType = saveData["type"].ToString();
                switch (scriptType)
                {
                    case "importGlb":
                        if (!saveData.ContainsKey("url"))
                            throw new ArgumentException("GLB import command missing 'url' parameter.");
                        
                        string glbUrl = saveData["url"].ToString();
                        RhinoApp.WriteLine("Received GLB import command for URL: " + glbUrl);
                        DebugLog($"importGlb bridge command: url={glbUrl}, ActiveDoc={RhinoDoc.ActiveDoc?.Name ?? "(null)"}, DocId={RhinoDoc.ActiveDoc?.RuntimeSerialNumber}");
                        
                        string startMessage = "Starting GLB import from: " + Path.GetFileName(glbUrl) + "...";
                        string escapedStartMessage = JsonConvert.SerializeObject(new { success = true, message = startMessage });
                        // Example: a url ending in /models/chair.glb gives "Starting GLB import
                        // from: chair.glb...".
                        string startScript = "window.DorrenoBridge._resolveSave(" + escapedStartMessage
                            + JsIdArg(requestId) + ");";
                        
                        Eto.Forms.Application.Instance.AsyncInvoke(() => {
                            webView.ExecuteScript(startScript);
                        });
                        
                        // Run the async import without blocking this thread
                        Task.Run(async () => {
                            try
                            {
                                // Runs on a thread-pool thread; RhinoDoc.ActiveDoc is read when
                                // the task starts, not when the request arrived.
                                GlbImportResult result = await GlbImporter.ImportFromUrlAsync(glbUrl, RhinoDoc.ActiveDoc);
                                RhinoApp.WriteLine("[GLB Import] Final Result: " + result.Message);
                                DebugLog($"importGlb complete: Success={result.Success}, Message={result.Message}, " +
                                    $"ObjectCount={result.CreatedObjectIds?.Count ?? 0}");

                                // Refresh views if successful to show final imported model
                                if (result.Success)
                                    RhinoDoc.ActiveDoc?.Views?.Redraw();
                            }
                            catch (Exception asyncEx)
                            {
                                RhinoApp.WriteLine("[GLB Import] Unhandled error: " + asyncEx.Message);
                                DebugLog($"importGlb unhandled exception: {asyncEx.GetType().Name}: {asyncEx.Message}\n{asyncEx.StackTrace}");
                            }
                        });
                        
                        break;
                    
                        case "importSvg":
                        if (!saveData.ContainsKey("url"))
                            throw new ArgumentException("SVG import command missing 'url' parameter.");
                        
                        string svgUrl = saveData["url"].ToString();
                        RhinoApp.WriteLine("Received SVG import command for URL: " + svgUrl);
                        
                        string svgStartMessage = "Starting SVG import from: " + Path.GetFileName(svgUrl) + "...";
                        string svgEscapedStartMessage = JsonConvert.SerializeObject(new { success = true, message = svgStartMessage });
                        string svgStartScript = "window.DorrenoBridge._resolveSave(" + svgEscapedStartMessage
                            + JsIdArg(requestId) + ");";
                        
                        Eto.Forms.Application.Instance.AsyncInvoke(() => {
                            webView.ExecuteScript(svgStartScript);
                        });
                        
                        // Run the async import without blocking this thread
                        Task.Run(async () => {
                            try
                            {
                                // Returns once the import command has been issued, so success here
                                // means the download worked.
                                var (success, message) = await ImportFileFromUrlAsync(svgUrl, ".svg");
                                RhinoApp.WriteLine("[SVG Import] Final Result: " + message);
                                
                                // Refresh views if successful to show final imported model
                                if (success && RhinoDoc.ActiveDoc != null)
                                {
                                    RhinoDoc.ActiveDoc.Views.Redraw();
                                }
                            }
                            catch (Exception asyncEx)
                            {
                                RhinoApp.WriteLine("[SVG Import] Unhandled error: " + asyncEx.Message);
                            }
                        });
                        
                        break;

                    case "runScript":
                        if (!saveData.ContainsKey("script"))
                            throw new ArgumentException("runScript command missing 'script' parameter.");

                        string script = saveData["script"].ToString();
                        // A whitespace-only script is rejected just like a missing one.
                        if (String.IsNullOrWhiteSpace(script))
                            throw new ArgumentException("runScript command received with an empty 'script' parameter.");

                        // Extract workflow organization info if available
                        string workflowName = saveData.ContainsKey("workflowName") && saveData["workflowName"] != null
                            ? saveData["workflowName"].ToString() : null;
                        // The workflow name, id and label decide where SaveScriptToStorage keeps
                        // the Python source.
                        string dorrenoId = saveData.ContainsKey("dorrenoId") && saveData["dorrenoId"] != null
                            ? saveData["dorrenoId"].ToString() : null;
                        string nodeId = saveData.ContainsKey("nodeId") && saveData["nodeId"] != null
                            ? saveData["nodeId"].ToString() : null;
                        string label = saveData.ContainsKey("label") && saveData["label"] != null
                            ? saveData["label"].ToString() : null;
                        
                        // Check language header to know which execution engine to run
                        string pythonVersion = "rhinoscript";
                        if (saveData.ContainsKey("language") && saveData["language"] != null)
                        {
                            // Lower-cased, so "Python" and "python" choose the same engine.
                            pythonVersion = saveData["language"].ToString().ToLower();
                        }
                        
                        bool runSucceeded = false;
                        string executionResultMessage = "";

                        // Remember where the command history ends so the console
                        // output returned below covers only this run.
                        int commandHistoryOffsetBefore = (RhinoApp.CommandHistoryWindowText ?? "").Length;

                        // Engine choice: "python3", "cpython" or a script containing "#! python 3"
                        // runs as CPython; "python" uses ExecutePythonScriptFromFile; anything
                        // else, including the default "rhinoscript", runs as a command macro.
                        if (pythonVersion == "python3" || pythonVersion == "cpython" || script.Contains("#! python 3"))
                        {
                            RhinoApp.WriteLine("Executing CPython (Python 3) script...");
                            (bool success, string msg) = ExecuteCPythonScriptFromFile(script, workflowName, dorrenoId, nodeId, label);
                            runSucceeded = success;
                            executionResultMessage = msg;
                        }
                        else if (pythonVersion == "python")
                        {
                            RhinoApp.WriteLine("Executing Python script...");
                            (bool success, string msg) = ExecutePythonScriptFromFile(script, workflowName, dorrenoId, nodeId, label);
                            runSucceeded = success;
                            executionResultMessage = msg;
                        }
                        else
                        {
                            RhinoApp.WriteLine("Received Rhino command script. Executing via RunScript:\n" + script);
                            // A command that cannot be run is reported as such
                            // instead of as a silent success.
                            string cannotRun = DescribeUnknownCommand(script);
                            // An unknown leading command fails without running anything, and the
                            // message carries suggestions.
                            if (cannotRun != null)
                            {
                                RhinoApp.WriteLine("[Dorreno] " + cannotRun);
                                runSucceeded = false;
                                executionResultMessage = cannotRun;
                            }
                            else
                            {
                                // RunScript runs with echo on, so the macro's output lands in the
                                // command history read below.
                                runSucceeded = RhinoApp.RunScript(script, true);
                                executionResultMessage = runSucceeded
                                    ? "Rhino command script executed successfully."
                                    : "Rhino command script execution failed or was cancelled.";
                            }
                        }

                        // A command still active after the run is stuck at an input
                        // prompt: report it as a failure and cancel it.
                        if (global::Rhino.Commands.Command.InCommand())
                        {
                            // This explanation replaces any earlier message, and the prompt is
                            // cancelled after it is logged.
                            executionResultMessage = DescribePendingPrompt(script);
                            runSucceeded = false;
                            RhinoApp.WriteLine("[Dorreno] " + executionResultMessage);
                            CancelActiveRhinoCommand();
                        }

                        // A script may have left redraw disabled; views are re-enabled and redrawn
                        // before the answer is sent.
                        RestoreViewportRedraw(RhinoDoc.ActiveDoc);

                        string historyAfter = RhinoApp.CommandHistoryWindowText ?? "";
                        // Example: 1200 characters before the run and 1350 after give the last
                        // 150. If the history got shorter, for instance because it was cleared,
                        // the output is empty.
                        string consoleOutput = historyAfter.Length > commandHistoryOffsetBefore
                            ? historyAfter.Substring(commandHistoryOffsetBefore) : "";

                        // The Python wrappers print errors but still return OK.
                        string pythonError = FirstPythonError(consoleOutput);
                        // Only turns a success into a failure; a run that already failed keeps its
                        // own message.
                        if (runSucceeded && pythonError != null)
                        {
                            runSucceeded = false;
                            executionResultMessage = pythonError;
                        }

                        // The anonymous object serialises to
                        // {"success":…,"message":…,"console_output":…}, the shape the page's
                        // caller receives.
                        string escapedResult = JsonConvert.SerializeObject(new { success = runSucceeded, message = executionResultMessage, console_output = consoleOutput });
                        string scriptResponse = "window.DorrenoBridge._resolveSave(" + escapedResult
                            + JsIdArg(requestId) + ");";

                        Eto.Forms.Application.Instance.AsyncInvoke(() => {
                            webView.ExecuteScript(scriptResponse);
                        });
                        return;

                    // Unrecognised types are logged and then handled like a request without a
                    // type.
                    default:
                        RhinoApp.WriteLine("Unknown command type '" + scriptType + "'. Falling back to generic save.");
                        bool genericSaveSuccess = SaveToRhino(saveData);
                        string genericSaveMessage = genericSaveSuccess ? "Data saved successfully" : "Failed to save data";
                        string escapedGenericMessage = JsonConvert.SerializeObject(new { success = genericSaveSuccess, message = genericSaveMessage });
                        string defaultScript = "window.DorrenoBridge._resolveSave(" + escapedGenericMessage
                            + JsIdArg(requestId) + ");";
                        
                        Eto.Forms.Application.Instance.AsyncInvoke(() => {
                            webView.ExecuteScript(defaultScript);
                        });
                        return;
                }
                return;
            }

            // Fallback if 'type' is not specified (legacy behaviour)
            bool saved = SaveToRhino(saveData);
            // Requests without a type also always get a reply. SaveToRhino returns false only when
            // its logging or redraw threw.
            string saveMessage = saved ? "Data saved successfully" : "Failed to save data";
            
            string escapedMessage = JsonConvert.SerializeObject(new { success = saved, message = saveMessage });
            string saveScript = "window.DorrenoBridge._resolveSave(" + escapedMessage + JsIdArg(requestId) + ");";
            
            Eto.Forms.Application.Instance.AsyncInvoke(() => {
                webView.ExecuteScript(saveScript);
            });
        }

        /// <summary>
        /// Downloads url to a GUID-named temp file with the given extension, then runs a scripted
        /// _-Import on it on the UI thread, and returns once the command is issued. For ".svg" the
        /// messages say "SVG". The file is deleted 10 s later by a separate task, and network
        /// failures are reported apart from other errors.
        /// </summary>
        private async Task<(bool, string)> ImportFileFromUrlAsync(string url, string fileExtension)
        {
            string tempFilePath = null;
            string fileType = fileExtension.TrimStart('.').ToUpper(); // "SVG" from ".svg"

            try
            {
                RhinoApp.WriteLine($"[{fileType} Import] Downloading from: {url}");

                // 1. Download file to temporary location
                using (var webClient = new System.Net.WebClient())
                {
                    string tempFileName = Guid.NewGuid().ToString() + fileExtension;
                    tempFilePath = Path.Combine(Path.GetTempPath(), tempFileName);

                    await webClient.DownloadFileTaskAsync(new Uri(url), tempFilePath);
                    RhinoApp.WriteLine($"[{fileType} Import] Saved to temporary file: {tempFilePath}");
                }

                // 2. Run Rhino's import command on the downloaded file
                string importCommand = $"_-Import \"{tempFilePath}\" _Enter";
                RhinoApp.WriteLine($"[{fileType} Import] Triggering scripted import command");

                // This runs on a thread-pool task, so the command is marshalled onto Rhino's UI
                // thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    RhinoApp.RunScript(importCommand, false);
                }));
                
                RhinoApp.WriteLine($"[{fileType} Import] Import command sent to Rhino");

                // The import may still be reading the file, so delete it after a delay.
                Task.Run(async () => {
                    await Task.Delay(10000); // 10 seconds delay
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                            RhinoApp.WriteLine($"[{fileType} Import] Deleted temporary file: {tempFilePath}");
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        RhinoApp.WriteLine($"[{fileType} Import] Warning: Could not delete temporary file: {cleanupEx.Message}");
                    }
                });

                return (true, $"{fileType} import started. Please complete the import in Rhino.");
            }
            catch (WebException webEx)
            {
                RhinoApp.WriteLine($"[{fileType} Import] Network error: {webEx.Message}");
                return (false, $"Network error downloading {fileType}: {webEx.Message}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[{fileType} Import] Error: {ex.Message}");
                RhinoApp.WriteLine($"[{fileType} Import] Stack trace: {ex.StackTrace}");
                return (false, $"Error importing {fileType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Per-user application data folder. When that is empty, it falls back to
        /// UserProfile/.config, then HOME/.config, then the temp folder plus .config; for example
        /// HOME=/home/u gives /home/u/.config.
        /// </summary>
        public static string GetAppDataDirectory()
        {
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Fallback if ApplicationData doesn't resolve
            if (String.IsNullOrEmpty(appDataDir))
            {
                // Fallback to UserProfile or HOME
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (String.IsNullOrEmpty(userProfile))
                {
                    userProfile = Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath();
                }
                appDataDir = Path.Combine(userProfile, ".config");
            }

            return appDataDir;
        }

        /// <summary>
        /// Sanitize a string to be safe for use as a directory or file name.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            // Null, empty or whitespace input becomes "_".
            if (String.IsNullOrWhiteSpace(name))
                return "_";

            // The invalid set is the platform's own. On Windows "A:B?" becomes "A_B_", while
            // Unix-like systems forbid only '/' and '\0', so there it stays "A:B?".
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Get the next version number for a script file in the given directory.
        /// </summary>
        public static int GetNextVersion(string dir, string prefix)
        {
            // A missing directory means this is the first version.
            if (!Directory.Exists(dir)) return 1;

            // Example: prefix "Plan_script" matches Plan_script_v1.py and Plan_script_v3.py. The
            // number after the last "_v" is parsed, the highest is 3, so 4 is returned; names
            // whose tail is not a number are ignored.
            string pattern = prefix + "_v*.py";
            string[] existing = Directory.GetFiles(dir, pattern);

            int maxVersion = 0;
            foreach (string filePath in existing)
            {
                string nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                int lastUnderscoreV = nameWithoutExt.LastIndexOf("_v");
                if (lastUnderscoreV >= 0 && int.TryParse(nameWithoutExt.Substring(lastUnderscoreV + 2), out int version))
                {
                    if (version > maxVersion) maxVersion = version;
                }
            }

            return maxVersion + 1;
        }

        /// <summary>
        /// Runs a Python script through _-RunPythonScript. The user text goes to &lt;guid&gt;.py,
        /// with a UTF-8 coding line added when missing, and a separate &lt;guid&gt;_wrapper.py runs
        /// it. The wrapper prints a raised exception as a "PYTHON ERROR:" line plus traceback
        /// instead of failing the command, and FirstPythonError later turns that line into a
        /// failure. Afterwards the wrapper is deleted and the user file moved into storage, even
        /// when the run failed.
        /// </summary>
        public (bool, string) ExecutePythonScriptFromFile(
            string pythonScriptContent, string workflowName = null, string dorrenoId = null,
            string nodeId = null, string label = null)
        {
            string tempFilePath = null;
            string wrapperScriptPath = null;
            try
            {
                string uniqueId = Guid.NewGuid().ToString();
                tempFilePath = Path.Combine(Path.GetTempPath(), uniqueId + ".py");
                wrapperScriptPath = Path.Combine(Path.GetTempPath(), uniqueId + "_wrapper.py");

                // Ensure UTF-8 definition is present
                if (!pythonScriptContent.TrimStart().StartsWith("# -*- coding") && !pythonScriptContent.TrimStart().StartsWith("# coding"))
                {
                    // Only the start of the trimmed text is checked, so a script that opens with
                    // other comments gets the coding line above them.
                    pythonScriptContent = "# -*- coding: utf-8 -*-\n" + pythonScriptContent;
                }

                // Write user script to temp file with UTF-8 without BOM
                File.WriteAllText(tempFilePath, pythonScriptContent, new System.Text.UTF8Encoding(false));

                // Wrapper script content
                string modifiedScript =
                    "# -*- coding: utf-8 -*-\n" +
                    "import traceback\n" +
                    "import Rhino\n" +
                    "try:\n" +
                    "    try:\n" +
                    "        execfile(r\"" + tempFilePath + "\")\n" +
                    "    except NameError:\n" +
                    "        with open(r\"" + tempFilePath + "\", encoding=\"utf-8\") as __f__:\n" +
                    "            exec(compile(__f__.read(), r\"" + tempFilePath + "\", \"exec\"))\n" +
                    "except BaseException as e:\n" +
                    "    msg = traceback.format_exc()\n" +
                    "    Rhino.RhinoApp.WriteLine(\"PYTHON ERROR: \" + str(e))\n" +
                    "    Rhino.RhinoApp.WriteLine(msg)\n";

                // Write the wrapper script to a temporary file
                File.WriteAllText(wrapperScriptPath, modifiedScript, new System.Text.UTF8Encoding(false));

                // The wrapper first calls execfile; if that raises NameError, as it does where
                // execfile is undefined, it reads the file as UTF-8 and runs it with
                // exec(compile(...)). Any BaseException is caught and printed.
                RhinoApp.WriteLine($"Saved Python script to temporary file: {tempFilePath}");

                // The wrapper path is quoted so spaces in the temp folder survive the command
                // line.
                string runCommand = $"_-RunPythonScript \"{wrapperScriptPath}\"";
                bool runSuccess = RhinoApp.RunScript(runCommand, false);

                // RunScript reports on the command, not the script: errors the wrapper caught
                // still come back as true here.
                if (runSuccess)
                {
                    return (true, "Python script executed successfully from temporary file.");
                }
                else
                {
                    return (false, "Rhino failed to execute the _-RunPythonScript command. Check Rhino command line for Python errors.");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error executing Python script from file: " + ex.Message);
                RhinoApp.WriteLine(ex.StackTrace);
                return (false, "Error during Python script execution: " + ex.Message);
            }
            finally
            {
                // Delete failures are ignored for the wrapper.
                if (wrapperScriptPath != null && File.Exists(wrapperScriptPath)) { try { File.Delete(wrapperScriptPath); } catch { } }
                // Also runs after a failed run, so every attempted script is kept.
                SaveScriptToStorage(tempFilePath, workflowName, dorrenoId, label);
            }
        }

        /// <summary>
        /// After executing a Python script from a temp file, save a persistent copy
        /// to the appropriate library location and clean up the temp file.
        /// </summary>
        private void SaveScriptToStorage(string scriptFilePath, string workflowName, string dorrenoId, string label)
        {
            // Nothing to keep when the temp file was never written.
            if (scriptFilePath == null || !File.Exists(scriptFilePath)) return;

            try
            {
                string baseDir = DorrenoRhinoPlugin.GetScriptsDirectory();

                if (!String.IsNullOrWhiteSpace(workflowName))
                {
                    // Use user-specified workflow/script names
                    string safeWorkflow = SanitizeFileName(workflowName);
                    // The label defaults to "script"; both names are sanitised before they become
                    // path parts.
                    string safeLabel = !String.IsNullOrWhiteSpace(label) ? SanitizeFileName(label) : "script";

                    string dir = Path.Combine(baseDir, safeWorkflow);
                    Directory.CreateDirectory(dir);

                    // Workflow metadata with last updated timestamp
                    string metaPath = Path.Combine(dir, ".dorreno-meta.json");
                    // The metadata file is overwritten on each save, so it reflects the latest
                    // run.
                    var meta = new Dictionary<string, string>
                    {
                        ["workflowName"] = workflowName,
                        ["dorrenoId"] = dorrenoId ?? "",
                        ["lastUpdated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                    };
                    File.WriteAllText(metaPath, JsonConvert.SerializeObject(meta, Formatting.Indented));

                    // Example: workflow "Site Plan" with no label and an existing v1 gives "Site
                    // Plan/Site Plan_script_v2.py" under the scripts directory.
                    string baseName = safeWorkflow + "_" + safeLabel;
                    int version = GetNextVersion(dir, baseName);
                    string fileName = String.Format("{0}_v{1}.py", baseName, version);
                    string permanentPath = Path.Combine(dir, fileName);

                    // A move rather than a copy, so the temp file does not remain.
                    File.Move(scriptFilePath, permanentPath);
                    RhinoApp.WriteLine($"Script saved to: {permanentPath}");
                }
                else
                {
                    // Fallback: save to bare timestamped file (legacy)
                    Directory.CreateDirectory(baseDir);
                    // Without a workflow, the file is named by the local date and time to the
                    // second.
                    string timestampName = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".py";
                    string permanentPath = Path.Combine(baseDir, timestampName);
                    File.Move(scriptFilePath, permanentPath);
                    RhinoApp.WriteLine($"Script saved to: {permanentPath}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Warning: Could not save script file: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts CPython directives (comments at the top of the script) and
        /// returns them so they can be prepended to the wrapper script.
        /// </summary>
        public static string ExtractCPythonDirectives(string scriptContent)
        {
            // Scans from the top and stops at the first line that is neither blank nor a comment;
            // only lines with the listed prefixes are kept. Example: "#! python 3\n# r:
            // numpy\nimport numpy" yields the first two lines, each ended with
            // Environment.NewLine.
            var directives = new System.Text.StringBuilder();
            using (var reader = new StringReader(scriptContent))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.TrimStart();
                    if (trimmed.StartsWith("#! python") ||
                        trimmed.StartsWith("# r:") ||
                        trimmed.StartsWith("# requirements:") ||
                        trimmed.StartsWith("# venv:") ||
                        trimmed.StartsWith("# env:"))
                    {
                        directives.AppendLine(line);
                    }
                    else if (!String.IsNullOrWhiteSpace(trimmed) && !trimmed.StartsWith("#"))
                    {
                        // Reached the first actual Python code statement
                        break;
                    }
                }
            }
            return directives.ToString();
        }

        /// <summary>
        /// Runs a script through _-ScriptEditor _Run. The user text is written unchanged. The
        /// wrapper repeats the script's directive lines at its own top, because the editor runs the
        /// wrapper file; it then executes the user file with exec(compile(...)) and prints any
        /// exception as "PYTHON ERROR:". Cleanup and storage follow as in
        /// ExecutePythonScriptFromFile.
        /// </summary>
        public (bool, string) ExecuteCPythonScriptFromFile(
            string pythonScriptContent, string workflowName = null, string dorrenoId = null,
            string nodeId = null, string label = null)
        {
            string tempFilePath = null;
            string wrapperScriptPath = null;
            try
            {
                string uniqueId = Guid.NewGuid().ToString();
                tempFilePath = Path.Combine(Path.GetTempPath(), uniqueId + ".py");
                wrapperScriptPath = Path.Combine(Path.GetTempPath(), uniqueId + "_wrapper.py");
                
                // Write user code untouched to temporary file
                File.WriteAllText(tempFilePath, pythonScriptContent, new System.Text.UTF8Encoding(false));

                // Extract directives (e.g. #! python 3, # r:, # venv:)
                string directivesBlock = ExtractCPythonDirectives(pythonScriptContent);

                // Build a CPython wrapper that catches and reports exceptions to Rhino console
                string wrapperContent = directivesBlock +
                    "import traceback\n" +
                    "import Rhino\n" +
                    "try:\n" +
                    "    with open(r\"" + tempFilePath + "\", encoding=\"utf-8\") as __f__:\n" +
                    "        exec(compile(__f__.read(), r\"" + tempFilePath + "\", \"exec\"))\n" +
                    "except BaseException as e:\n" +
                    "    msg = traceback.format_exc()\n" +
                    "    Rhino.RhinoApp.WriteLine(\"PYTHON ERROR: \" + str(e))\n" +
                    "    Rhino.RhinoApp.WriteLine(msg)\n";

                File.WriteAllText(wrapperScriptPath, wrapperContent, new System.Text.UTF8Encoding(false));

                RhinoApp.WriteLine($"Saved CPython script to temporary file: {tempFilePath}");

                // Execute the wrapper through the script editor
                string runCommand = $"_-ScriptEditor _Run \"{wrapperScriptPath}\"";
                // true only says the command ran; Python errors are found later in the console
                // output.
                bool runSuccess = RhinoApp.RunScript(runCommand, false);

                if (runSuccess)
                {
                    return (true, "CPython script executed successfully.");
                }
                else
                {
                    return (false, "Rhino failed to execute the CPython script. Check Rhino command line for errors.");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error executing CPython script from file: " + ex.Message);
                RhinoApp.WriteLine(ex.StackTrace);
                return (false, "Error during CPython script execution: " + ex.Message);
            }
            finally
            {
                if (wrapperScriptPath != null && File.Exists(wrapperScriptPath)) { try { File.Delete(wrapperScriptPath); } catch { } }
                SaveScriptToStorage(tempFilePath, workflowName, dorrenoId, label);
            }
        }

        /// <summary>
        /// Uses the same wire format as HandleSaveToRhino: "?data=&lt;base64 JSON&gt;&amp;id=N", or
        /// raw JSON text when there is no leading '?'.
        /// </summary>
        private void HandleGrasshopperApi(string query)
        {
            // Handle Grasshopper API requests from the bridge
            // Expected query format: ?data={base64_json_payload}&id={requestId}

            string requestId = null;
            try
            {
                string decodedData;
                if (query != null && query.StartsWith("?"))
                {
                    var q = ParseQueryString(query);
                    if (q.ContainsKey("id")) requestId = q["id"];
                    if (!q.ContainsKey("data")) throw new ArgumentException("No data provided in query");
                    decodedData = BridgeEncoding.DecodeUrlSafeBase64(q["data"]);
                }
                else
                {
                    decodedData = query;
                }

                HandleGrasshopperApiFromJson(decodedData, requestId);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error in HandleGrasshopperApi: " + ex.Message);
                SendErrorToJS("grasshopper", ex.Message, requestId);
            }
        }
        
        /// <summary>
        /// Parses the request and hands it to GrasshopperBridge.HandleRequest. The serialised
        /// result resolves the grasshopper promise with the request id, and a parse error or
        /// exception rejects it.
        /// </summary>
        private void HandleGrasshopperApiFromJson(string jsonData, string requestId)
        {
            try
            {
                JObject request = JObject.Parse(jsonData);
                object response = GrasshopperBridge.HandleRequest(request);

                string escapedResponse = JsonConvert.SerializeObject(response);
                SendScriptToJS(
                    "window.DorrenoBridge._resolveGrasshopper(" + escapedResponse + JsIdArg(requestId) + ");",
                    "the Grasshopper result",
                    msg => SendErrorToJS("grasshopper", msg, requestId));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error in HandleGrasshopperApiFromJson: " + ex.Message);
                RhinoApp.WriteLine("Stack trace: " + ex.StackTrace);
                SendErrorToJS("grasshopper", ex.Message, requestId);
            }
        }

        /// <summary>
        /// Rejects a pending promise on the page by family name. Example: ("save", "boom", "7")
        /// queues window.DorrenoBridge._rejectPromise("save", "boom", 7); without an id the page
        /// skips its stale check.
        /// </summary>
        private void SendErrorToJS(string operation, string message, string requestId = null)
        {
            string opJson = JsonConvert.SerializeObject(operation);
            string msgJson = JsonConvert.SerializeObject(message);
            string script = "window.DorrenoBridge._rejectPromise(" + opJson + ", " + msgJson + JsIdArg(requestId) + ");";
            Eto.Forms.Application.Instance.AsyncInvoke(() => {
                webView.ExecuteScript(script);
            });
        }

        // Echoes the page's request id back so an answer reaches the request it
        // belongs to. A missing or unreadable id is simply left out.
        private static string JsIdArg(string requestId)
        {
            // Only whole numbers pass: "12" gives ", 12", while null or "abc" gives "", meaning no
            // id argument.
            return long.TryParse(requestId, out long id) ? String.Format(", {0}", id) : "";
        }

        /// <summary>
        /// Splits on '&amp;' and on the first '=' of each pair, without URL decoding, so values
        /// stay raw. A pair without '=', or one starting with it, becomes a key with an empty
        /// value. Example: "?lines=20&amp;x" gives {lines: "20", x: ""}.
        /// </summary>
        private Dictionary<string, string> ParseQueryString(string query)
        {
            var result = new Dictionary<string, string>();
            if (String.IsNullOrEmpty(query))
                return result;
                
            // Remove leading ? if present
            if (query.StartsWith("?"))
                query = query.Substring(1);
                
            string[] pairs = query.Split('&');
            foreach (string pair in pairs)
            {
                if (!String.IsNullOrEmpty(pair))
                {
                    int equalIndex = pair.IndexOf('=');
                    if (equalIndex > 0)
                    {
                        string key = pair.Substring(0, equalIndex);
                        string value = pair.Substring(equalIndex + 1);
                        // Indexer assignment, so a repeated key keeps its last value.
                        result[key] = value;
                    }
                    else
                    {
                        result[pair] = String.Empty;
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Example result: {timestamp: round-trip "o" time, documentName: the name or "Untitled",
        /// selectedObjects: [id strings], objectCount: n}. GetSelectedObjects(false, false) leaves
        /// out lights and grips.
        /// </summary>
        private object GetRhinoData()
        {
            var data = new Dictionary<string, object>();
            
            // Add current Rhino state
            data["timestamp"] = DateTime.Now.ToString("o");
            data["documentName"] = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.Name : "Untitled";
            
            // Get selected objects info
            var selectedObjects = new List<string>();
            if (RhinoDoc.ActiveDoc != null)
            {
                var selected = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false);
                foreach (var obj in selected)
                {
                    selectedObjects.Add(obj.Id.ToString());
                }
            }
            
            data["selectedObjects"] = selectedObjects;
            data["objectCount"] = selectedObjects.Count;
            
            return data;
        }

        /// <summary>
        /// Only logs each key and value and redraws; nothing is written to the document. It returns
        /// false only when that throws.
        /// </summary>
        private bool SaveToRhino(Dictionary<string, object> data)
        {
            try
            {
                // Log the received data
                RhinoApp.WriteLine("Saving data to Rhino...");
                foreach (var kvp in data)
                {
                    RhinoApp.WriteLine($"  {kvp.Key}: {kvp.Value}");
                }
                
                // Refresh Rhino views
                if (RhinoDoc.ActiveDoc != null)
                {
                    RhinoDoc.ActiveDoc.Views.Redraw();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error in SaveToRhino: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Teardown, called from outside. It removes the static document subscription, stops
        /// deferred bridge waits, unhooks the focus handler, then disposes the view and sets it to
        /// null, which makes later queued repaint steps do nothing. Errors are logged, not thrown.
        /// </summary>
        public void DisposeWebView()
        {
            try
            {
                RhinoDoc.EndOpenDocument -= OnEndOpenDocument;

                // Deferred bridge requests still waiting for Rhino would run against the
                // released web view.
                foreach (var timer in _pendingWaits) timer.Stop();
                _pendingWaits.Clear();

                if (_hookedWindow != null)
                {
                    _hookedWindow.GotFocus -= OnParentWindowActivated;
                    _hookedWindow = null;
                }

                if (webView != null)
                {
                    // Both handlers are removed before Dispose so the old view cannot call back
                    // into this panel.
                    webView.DocumentLoaded -= OnDocumentLoaded;
                    webView.DocumentTitleChanged -= OnWebViewTitleChanged;
                    webView.Dispose();
                    webView = null;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[Dorreno] Error disposing WebView: " + ex.Message);
            }
        }
    }
}
