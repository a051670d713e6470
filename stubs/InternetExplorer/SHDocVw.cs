// STAND-IN, not Internet Explorer: Internet Explorer and its COM interop (SHDocVw, mshtml) exist
// only on Windows. This assembly gives IeDriver the types and members it uses, and hands the page
// work to AngleSharp (loading, cookies, DOM, forms), AngleSharp.Io (file inputs) and AngleSharp.Js
// (scripts). On Windows the real interop assemblies take its place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Io;

namespace SHDocVw
{
    public enum tagREADYSTATE
    {
        READYSTATE_LOADING = 1,
        READYSTATE_COMPLETE = 4
    }

    /// <summary>
    /// What a browser window and a frame element have in common: the page they show.
    /// </summary>
    public interface IWebBrowser2
    {
        object Document { get; }
    }

    public interface InternetExplorer : IWebBrowser2
    {
        int HWND { get; }
        string LocationURL { get; }
        string LocationName { get; }
        bool Visible { get; set; }
        bool Busy { get; }
        tagREADYSTATE ReadyState { get; }
        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
        void Refresh();
        void Stop();
        void GoBack();
        void GoForward();
        void Quit();
    }

    public interface ShellWindows : IEnumerable
    {
    }

    /// <summary>
    /// A top-level browser window. Each window has its own page history; all windows of the process
    /// share one cookie store, as Internet Explorer's windows do.
    /// </summary>
    public class InternetExplorerClass : InternetExplorer
    {
        /// <summary>
        /// The open windows of this process, in the order they were opened.
        /// </summary>
        internal static readonly List<InternetExplorerClass> alOpenWindows = new List<InternetExplorerClass>();

        private static int iLastHwnd = 0x10000;

        internal readonly Browser browser = new Browser();
        private readonly int iHwnd = Interlocked.Increment(ref iLastHwnd);

        public InternetExplorerClass()
        {
            lock (alOpenWindows)
            {
                alOpenWindows.Add(this);
            }
        }

        public int HWND { get { return iHwnd; } }
        public object Document { get { return browser.Document; } }
        public string LocationURL { get { return browser.Page == null ? "" : browser.Page.Url; } }

        public string LocationName
        {
            get
            {
                if (browser.Page == null)
                {
                    return "";
                }
                return browser.Page.Title.Length > 0 ? browser.Page.Title : browser.Page.Url;
            }
        }

        public bool Visible { get; set; }
        public bool Busy { get { return browser.bBusy; } }
        public tagREADYSTATE ReadyState { get { return browser.bBusy ? tagREADYSTATE.READYSTATE_LOADING : tagREADYSTATE.READYSTATE_COMPLETE; } }

        /// <summary>
        /// A byte[] PostData makes the request a POST; Headers holds "Name: value" lines, each ended
        /// by CR LF as Internet Explorer takes them. Flags and TargetFrameName are not used.
        /// </summary>
        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            DocumentRequest request = DocumentRequest.Get(new Url(URL.ToString()));
            string sContentType = "application/x-www-form-urlencoded";

            foreach (string sLine in (Headers as string ?? "").Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int iColon = sLine.IndexOf(':');
                string sName = iColon > 0 ? sLine.Substring(0, iColon).Trim() : "";
                // Length, host and connection belong to the transport, which sets them itself.
                if (sName.Length == 0 || sName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || sName.Equals("Host", StringComparison.OrdinalIgnoreCase) || sName.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (sName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    sContentType = sLine.Substring(iColon + 1).Trim();
                    continue;
                }
                request.Headers[sName] = sLine.Substring(iColon + 1).Trim();
            }

            byte[] byPostData = PostData as byte[];
            if (byPostData != null)
            {
                DocumentRequest post = DocumentRequest.Post(request.Target, new MemoryStream(byPostData), sContentType);
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    post.Headers[header.Key] = header.Value;
                }
                request = post;
            }

            browser.Load(request, true);
        }

        public void Refresh() { browser.Reload(0); }
        public void Stop() { browser.Stop(); }
        public void GoBack() { browser.Reload(-1); }
        public void GoForward() { browser.Reload(1); }

        public void Quit()
        {
            browser.Stop();
            lock (alOpenWindows)
            {
                alOpenWindows.Remove(this);
            }
        }
    }

    /// <summary>
    /// Lists the stand-in's open windows in this process.
    /// </summary>
    public class ShellWindowsClass : ShellWindows
    {
        public IEnumerator GetEnumerator()
        {
            lock (InternetExplorerClass.alOpenWindows)
            {
                return InternetExplorerClass.alOpenWindows.ToArray().GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Loads pages for a window or a frame, synchronously: Busy is true while a load runs, and the
    /// loading call returns once the new page is current. A load that fails shows a small error
    /// page.
    /// </summary>
    internal class Browser
    {
        private static readonly IConfiguration configuration
            = Configuration.Default.WithDefaultLoader().WithCookies(new MemoryCookieProvider()).WithJs();

        private readonly IBrowsingContext context = BrowsingContext.New(configuration);
        private readonly object loadLock = new object();
        private readonly List<Url> alHistory = new List<Url>();
        private int iHistoryIndex = -1;
        private IDownload currentDownload;
        private volatile bool bStopped;
        private mshtml.HTMLDocumentClass htmlDocument;

        internal volatile bool bBusy;
        internal IDocument Page;

        internal mshtml.HTMLDocumentClass Document
        {
            get
            {
                IDocument page = Page;
                if (htmlDocument == null || htmlDocument.page != page)
                {
                    htmlDocument = page == null ? null : new mshtml.HTMLDocumentClass(page, this);
                }
                return htmlDocument;
            }
        }

        internal void Load(string sUrl)
        {
            Load(DocumentRequest.Get(new Url(Page == null ? new Url("about:blank") : new Url(Page.Url), sUrl)), true);
        }

        internal void Load(DocumentRequest request, bool bAddToHistory)
        {
            lock (loadLock)
            {
                bBusy = true;
                bStopped = false;
                try
                {
                    IDownload download = context.GetService<IDocumentLoader>().FetchAsync(request);
                    currentDownload = download;
                    IResponse response = null;
                    try
                    {
                        response = Task.Run(() => download.Task).Result;
                    }
                    catch (Exception)
                    {
                    }
                    if (bStopped)
                    {
                        return;
                    }

                    IDocument page;
                    if (response == null)
                    {
                        string sHtml = "<html><head><title>Cannot display the webpage</title></head><body><h1>Cannot display the webpage</h1><p>"
                            + request.Target.Href + " could not be loaded.</p></body></html>";
                        page = Task.Run(() => context.OpenAsync(res => res.Content(sHtml).Address(request.Target), CancellationToken.None)).Result;
                    }
                    else
                    {
                        page = Task.Run(() => context.OpenAsync(response, CancellationToken.None)).Result;
                    }

                    if (bAddToHistory)
                    {
                        alHistory.RemoveRange(iHistoryIndex + 1, alHistory.Count - iHistoryIndex - 1);
                        alHistory.Add(new Url(page.Url));
                        iHistoryIndex = alHistory.Count - 1;
                    }
                    Page = page;
                }
                finally
                {
                    currentDownload = null;
                    bBusy = false;
                }
            }
        }

        /// <summary>
        /// Loads the history entry iStep places from the current one: 0 reloads, -1 goes back and 1
        /// goes forward. Nothing happens past either end.
        /// </summary>
        internal void Reload(int iStep)
        {
            int iIndex = iHistoryIndex + iStep;
            if (iIndex >= 0 && iIndex < alHistory.Count)
            {
                iHistoryIndex = iIndex;
                Load(DocumentRequest.Get(alHistory[iIndex]), false);
            }
        }

        internal void Stop()
        {
            IDownload download = currentDownload;
            if (download != null)
            {
                bStopped = true;
                download.Cancel();
            }
        }
    }
}
