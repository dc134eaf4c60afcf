/*
 * Wraps a WPF WebView2 control behind IBelnoliaBrowser. Core WebView2 events are relayed as the
 * interface's own events, and calls that arrive before the browser core is ready are held back.
 * The constructor wires the handlers, and the first Loaded event creates an environment with a
 * per-user data folder. When the initialization-completed handler runs, it sets the ready flag
 * under m_Sync and replays any stored scripting object and navigation. Navigate and
 * AddObjectForScripting take the same lock, so each call is either applied at once or stored for
 * that replay. Init and Detach manage an optional extension, and Dispose blanks and releases the
 * control while static counters track instances that were never disposed.
 */
using Microsoft.Web.WebView2.Core;
using Belnolia.Client;
using Belnolia.Client.Controls;
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;
using Trace = System.Diagnostics.Trace;

namespace Belnolia.Client.Agent.Controls
{
    public partial class WebView2Wrapper : UserControl, IBelnoliaBrowser, IDisposable
    {
        // Simple diagnostics counter to track leaks.
        private static int s_InstanceCounter;
        /// <summary>
        /// Incremented in the constructor and decremented only when Dispose succeeds, so it counts
        /// instances that have not been disposed yet.
        /// </summary>
        private static int s_LiveCount;
        /// <summary>
        /// Unique per instance and starting at 1; Interlocked keeps concurrent constructions from
        /// sharing an id.
        /// </summary>
        private readonly int m_InstanceId = Interlocked.Increment(ref s_InstanceCounter);

        /// <summary>
        /// Guards m_CoreWebView2Ready, m_ObjectForScripting and m_NavigateSource, so a call that
        /// races the ready handler is either applied directly or stored and then replayed by that
        /// handler.
        /// </summary>
        private object m_Sync = new object();
        private bool m_Disposed = false;
        private bool m_CoreWebView2Ready;
        /// <summary>
        /// Pending values keep only the latest call; a second AddObjectForScripting or Navigate
        /// before readiness overwrites the first.
        /// </summary>
        private object m_ObjectForScripting;
        private string m_NavigateSource;
        private BrowserOptions m_Options;
        private HttpLink m_ClientLink;
        private ContactInfo m_ContactInfo;
        /// <summary>
        /// Created by Init through reflection and disposed by Detach.
        /// </summary>
        private IBrowserExtension m_BrowserExtension;

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Trace.WriteLine($"Navigating to {e.Uri} ({e.IsUserInitiated} - {e.IsRedirected})");
            if(Navigating != null)
            {
                // Cancel is copied in so subscribers see the core's current value, and copied back
                // afterwards so a subscriber that sets it true cancels the real navigation.
                var navArgs = new NavigatingEventArgs()
                {
                    Uri = e.Uri,
                    IsUserInitiated = e.IsUserInitiated,
                    Cancel = e.Cancel
                };
                Navigating(sender, navArgs);
                e.Cancel = navArgs.Cancel;
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Trace.WriteLine($"Navigated to {e.NavigationId} ({e.IsSuccess} - {e.HttpStatusCode})");
            if (Navigated != null)
            {
                // Subscribers receive null event args and must not read them.
                Navigated(sender, null);
            }
        }

        private void WebView_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            Trace.WriteLine($"Source changed to {webView.Source.AbsoluteUri} ({e.IsNewDocument})");
            if (SourceChanged != null)
            {
                SourceChanged(sender, new SourceChangedEventArgs() { Uri = webView.Source.AbsoluteUri, IsNewDocument = e.IsNewDocument });
            }
        }

        private void CoreWebView2_DocumentTitleChanged(object sender, object e)
        {
            Trace.WriteLine("Title changed to " + webView.CoreWebView2.DocumentTitle + " (" + webView.Source?.AbsoluteUri + ")");
            if (TitleChanged != null)
            {
                // Source can be null before the first navigation, in which case Uri is null.
                TitleChanged(sender, new TitleChangedEventArgs() { Uri = webView.Source?.AbsoluteUri, Title = webView.CoreWebView2.DocumentTitle });
            }
        }

        public WebView2Wrapper():this(null)
        {
        }
        
        public WebView2Wrapper(string prms)
        {
            // For example, "PreventExternalReplace" or "1" both yield that flag. Parsing is
            // case-sensitive, and an unparsable string leaves None.
            if (!string.IsNullOrEmpty(prms))
                Enum.TryParse(prms, out m_Options);

            int live = Interlocked.Increment(ref s_LiveCount);
            Trace.WriteLine($"Init WebView2Wrapper start #{m_InstanceId} (live: {live})");
            InitializeComponent();
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.NavigationStarting += WebView_NavigationStarting;
            webView.ContentLoading += WebView_ContentLoading;
            webView.SourceChanged += WebView_SourceChanged;
            // The Loaded handler starts core initialization, which needs the control to be in a
            // loaded visual tree.
            webView.Loaded += WebView_Loaded;
            Trace.WriteLine($"Init WebView2Wrapper end #{m_InstanceId}");
        }

        /// <summary>
        /// Only reports instances that were never disposed; it releases nothing itself.
        /// </summary>
        ~WebView2Wrapper()
        {
            if (!m_Disposed)
                Trace.WriteLine(
                    $"WebView2Wrapper #{m_InstanceId} was garbage-collected WITHOUT Dispose() ever being called (leak candidate, live count was {s_LiveCount})");
        }

        private void WebView_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            Trace.WriteLine($"Loading {e.NavigationId}");
        }

        private async void WebView_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeWebViewAsync();
        }

        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            Trace.WriteLine("WebView loaded");
            // Unsubscribing first means a later Loaded event, such as after re-parenting, does not
            // create a second environment.
            webView.Loaded -= WebView_Loaded;
            
            // Determine user folder
            var loginProvider = AppDomain.CurrentDomain.GetData("LoginProvider") as ILoginProvider;
            string userId = null;
            if (loginProvider != null)
            {
                userId = loginProvider.AuthenticatedUserId;
            }
            if (string.IsNullOrEmpty(userId))
                userId = "default";
            string cachePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belnolia", userId);
            try
            {
                // Used only for logging; any exception is ignored so the creation attempt below
                // still runs and reports its own error.
                string version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                Trace.WriteLine("WebView2 version " + version);
            }
            catch { }

            try
            {
                // Create environment with persistent storage
                var environment = await CoreWebView2Environment.CreateAsync(null, cachePath, null);
                await webView.EnsureCoreWebView2Async(environment);
                Trace.WriteLine("WebView EnsureCoreWebView2Async");
            }
            catch (Exception ex)
            {
                // Failure is only logged, so Navigate and AddObjectForScripting keep storing
                // values until the completion handler runs.
                Trace.WriteLine("WebView2 init error: " + ex.ToString());
            }
        }

        public void AddObjectForScripting(object obj)
        {
            try
            {
                Trace.WriteLine("Add object for scipting " + (obj == null ? "obj is null" : "obj is not null"));
                lock (m_Sync)
                {
                    // Once ready, the object is registered now; otherwise it is stored for the
                    // completion handler to register.
                    if (m_CoreWebView2Ready)
                    {
                        if (webView != null)
                            Trace.WriteLine("webview is not null");
                        else 
                            Trace.WriteLine("webview is null");

                        if (webView.CoreWebView2 != null)
                            Trace.WriteLine("webview.coreWebView2 is not null");
                        else
                            Trace.WriteLine("webview.coreWebView2 is null");
                        try
                        {
                            // Any previous registration is removed first; an exception, for
                            // example when nothing was registered yet, is ignored.
                            webView.CoreWebView2.RemoveHostObjectFromScript("objectForScripting");
                        }
                        catch
                        {

                        }
                        webView.CoreWebView2.AddHostObjectToScript("objectForScripting", obj);
                        // Unless PreventExternalReplace is set, a script is registered that runs
                        // on every future document and points window.external at the synchronous
                        // proxy of the host object. The returned task is not awaited.
                        if ((m_Options & BrowserOptions.PreventExternalReplace) == 0)
                        {
                            webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.external = window.chrome.webview.hostObjects.sync.objectForScripting");
                        }
                    }
                    else
                        m_ObjectForScripting = obj;
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
        
        /// <summary>
        /// True before any source is set or while the page is about:blank.
        /// </summary>
        public bool IsNullOrEmptyNavigation => webView.Source == null || webView.Source.ToString() == "about:blank";

        /// <summary>
        /// Always null for this browser.
        /// </summary>
        public object Document => null;

        /// <summary>
        /// Reads CoreWebView2 directly, so it needs initialization to have completed.
        /// </summary>
        public string Title => webView.CoreWebView2.DocumentTitle;

        public string Uri => webView.Source.AbsoluteUri;

        public event NavigatedEventHandler Navigated;

        public event NavigatingEventHandler Navigating;

        public event SourceChangedEventHandler SourceChanged;

        public event TitleChangedEventHandler TitleChanged;

        public void Navigate(string strUrl)
        {
            try
            {
                lock (m_Sync)
                {
                    if (m_CoreWebView2Ready)
                    {
                        // new Uri throws on relative or malformed text, and that error is caught
                        // and logged below. Before readiness the string is stored unchecked and
                        // parsed only at replay.
                        webView.Source = new Uri(strUrl);
                        Trace.WriteLine("Navigate to " + strUrl);
                    }
                    else
                        m_NavigateSource = strUrl;
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        public bool Init(HttpLink httpLink, ContactInfo contact)
        {
            m_ClientLink = httpLink;
            m_ContactInfo = contact;
            try
            {
                // The BrowserExtension setting names a type, which is built with the constructor
                // arguments (this, httpLink, contact).
                var t = Type.GetType(m_ClientLink.ClientSettings["BrowserExtension"] ?? "");
                if (t != null)
                    m_BrowserExtension = Activator.CreateInstance(t, new object[] { this, httpLink, contact }) as IBrowserExtension;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, "BrowserExtension");
            }
            // Always returns true; extension failures are only logged under the "BrowserExtension"
            // category.
            return true;
        }

        /// <summary>
        /// Drops the link and contact and disposes the extension. It leaves webView untouched, and
        /// repeat calls do nothing further.
        /// </summary>
        public void Detach()
        {
            if (m_ClientLink != null)
                m_ClientLink = null;
            if (m_ContactInfo != null)
                m_ContactInfo = null;
            if (m_BrowserExtension != null)
            {
                m_BrowserExtension.Dispose();
                m_BrowserExtension = null;
            }
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                Trace.WriteLine($"Disposing WebView2Wrapper #{m_InstanceId} called again, ignoring (already disposed)");
                return;
            }

            Trace.WriteLine($"Disposing WebView2Wrapper #{m_InstanceId} start");
            try
            {
                // Navigating to about:blank first unloads the current page before the control is
                // released.
                webView.Source = new Uri("about:blank");
                webView.Dispose();
                webView = null;
                // The flag is set only after webView.Dispose returns; if anything throws, the
                // instance stays counted as live and the finalizer will still report it.
                m_Disposed = true;

                int left = Interlocked.Decrement(ref s_LiveCount);
                Trace.WriteLine($"Disposing WebView2Wrapper #{m_InstanceId} done (live: {left})");
                // The finalizer's only job is the leak report, which no longer applies after a
                // successful Dispose.
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Disposing WebView2Wrapper #{m_InstanceId} FAILED: {ex}");
            }
        }

        /// <summary>
        /// Fire-and-forget: the script result and any error are discarded, and calls made before
        /// readiness are dropped rather than stored.
        /// </summary>
        public void TryExecuteJS(string strCode)
        {
            try
            {
                if (m_CoreWebView2Ready)
                {
                    webView.CoreWebView2.ExecuteScriptAsync(strCode);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The flag is set even when e.IsSuccess is false, after the failure is logged, so later
        /// calls go straight to CoreWebView2.
        /// </summary>
        private void webView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            
            Trace.WriteLine("webView_CoreWebView2InitializationCompleted");
            try
            {
                if (!e.IsSuccess)
                {
                    Trace.WriteLine("Failed " + e.InitializationException.Message);
                }
                lock (m_Sync)
                {
                    m_CoreWebView2Ready = true;
                    Trace.WriteLine("webView_CoreWebView2InitializationCompleted object for scripting starting");
                    if (m_ObjectForScripting != null)
                    {
                        try
                        {
                            webView.CoreWebView2.RemoveHostObjectFromScript("objectForScripting");
                        }
                        catch
                        {

                        }
                        webView.CoreWebView2.AddHostObjectToScript("objectForScripting", m_ObjectForScripting);
                        if ((m_Options & BrowserOptions.PreventExternalReplace) == 0)
                        {
                            webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.external = window.chrome.webview.hostObjects.sync.objectForScripting");
                        }
                    }
                    // Subscribed here because CoreWebView2 exists only after initialization.
                    webView.CoreWebView2.DocumentTitleChanged += CoreWebView2_DocumentTitleChanged;
                    if (m_NavigateSource != null)
                    {
                        // Replays the last Navigate made before readiness; m_NavigateSource is not
                        // cleared afterwards.
                        webView.Source = new Uri(m_NavigateSource);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
    }

    /// <summary>
    /// Values are bit flags, tested with a bitwise AND against the option, as in
    /// AddObjectForScripting.
    /// </summary>
    [Flags]
    public enum BrowserOptions
    {
        None = 0,
        PreventExternalReplace = 1
    }
}
