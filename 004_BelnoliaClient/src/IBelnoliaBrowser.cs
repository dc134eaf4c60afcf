using System;
using System.Windows.Navigation;

namespace Belnolia.Client
{
    /// <summary>
    /// An embedded browser that shows a contact's pages in the agent desktop.
    /// </summary>
    public interface IBelnoliaBrowser
    {
        /// <summary>
        /// Declares what the agent desktop needs from an embedded browser: page state, navigation,
        /// script access, and four events. NavigatedEventHandler comes from
        /// System.Windows.Navigation, while the other three delegates and their argument classes
        /// are declared here.
        /// </summary>
        bool IsNullOrEmptyNavigation { get; }
        object Document { get; }
        string Title { get; }
        string Uri { get; }

        event NavigatedEventHandler Navigated;
        event NavigatingEventHandler Navigating;
        event SourceChangedEventHandler SourceChanged;
        event TitleChangedEventHandler TitleChanged;

        /// <summary>
        /// The object passed here is exposed to the page's scripts.
        /// </summary>
        void AddObjectForScripting(object obj);
        void Navigate(string strUrl);
        bool Init(HttpLink httpLink, ContactInfo contact);
        /// <summary>
        /// Counterpart to Init, for a browser that is no longer shown.
        /// </summary>
        void Detach();
        void TryExecuteJS(string strCode);
    }

    /// <summary>
    /// Extension named by the client setting BrowserExtension, created with (browser, link, contact).
    /// </summary>
    public interface IBrowserExtension : IDisposable
    {
    }

    public delegate void NavigatingEventHandler(object sender, NavigatingEventArgs e);

    public class NavigatingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        /// <summary>
        /// Writable so that a Navigating handler can set it. The other properties describe the
        /// navigation.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public delegate void SourceChangedEventHandler(object sender, SourceChangedEventArgs e);

    public class SourceChangedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        /// <summary>
        /// Distinguishes a new document from a change of source within the current one.
        /// </summary>
        public bool IsNewDocument { get; set; }
    }

    public delegate void TitleChangedEventHandler(object sender, TitleChangedEventArgs e);

    public class TitleChangedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        /// <summary>
        /// Carries the page Uri along with the new title.
        /// </summary>
        public string Title { get; set; }
    }
}
