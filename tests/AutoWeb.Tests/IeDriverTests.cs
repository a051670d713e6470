using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace AutoWeb.Tests
{
    /// <summary>
    /// IeDriver's jobs through the Internet Explorer stand-in, on the pages of the Pages folder.
    /// </summary>
    public class IeDriverTests : AgentTest
    {
        private readonly IeDriver ie = new IeDriver();
        private readonly string sSite;
        private readonly string sPostLog;

        public IeDriverTests()
        {
            sPostLog = Path.Combine(sFolder, "posts.log");
            sSite = StartServer("AutoWeb.Tests.exe", Path.Combine(sBinFolder, "Pages"), sPostLog) + "/";
            ie.InitializeCaptureLog(new XmlTextWriter("capture.xml", null));
        }

        public override void Dispose()
        {
            ie.Quit();
            base.Dispose();
        }

        private string Posts()
        {
            return File.Exists(sPostLog) ? ReadFile(sPostLog) : "";
        }

        private void Open(string sPage)
        {
            Assert.True(ie.NavigateToUrl(sSite + sPage, true));
        }

        [Fact]
        public void NavigatesAndKeepsHistory()
        {
            Open("page1.html");
            Assert.Equal(sSite + "page1.html", ie.GetLocationUrl());
            Assert.Contains("PageServer=visited", ie.GetCookie());
            Assert.False(ie.NavigateToUrl(sSite + "redirect", true));
            Assert.Equal("Page Two", ie.GetLocationName());
            Assert.True(ie.GoBack(true));
            Assert.Equal("Page One", ie.GetLocationName());
            Assert.True(ie.GoForward(true));
            Assert.Equal("Page Two", ie.GetLocationName());
            ie.OpenUrl(sSite + "page1.html", true);
            ie.SetEditBoxValue("user", "typed");
            Assert.True(ie.Refresh(true));
            Assert.Equal("old", ie.GetEditBoxValue("user"));

            Task slowLoad = LoadSlowly("page2.html?delay=3000");
            Thread.Sleep(500);
            ie.Stop();
            slowLoad.Wait();
            Assert.Equal("Page One", ie.GetLocationName());

            Assert.True(ie.NavigateToUrlEx(sSite + "posted", true, "form1"));
            Assert.Contains("__VIEWSTATE=a%2bb%2fc+d&__EVENTVALIDATION=ev1", Posts());
            Assert.Matches("Cookie: .*PageServer=visited", Posts());
            Assert.Contains("x-microsoftajax: Delta=true", Posts(), StringComparison.OrdinalIgnoreCase);
            ie.NavigateToUrl(sSite + "page2.html");
            Assert.Equal("Page Two", ie.GetLocationName());

            ie.MakeVisible(true);
            SHDocVw.InternetExplorer window = ie.GetIeBrowserInterfaceByTitle("Page Two");
            Assert.True(window.Visible);
            Assert.Equal(window.HWND, ie.GetIeHandle());
            IeDriver other = new IeDriver();
            Assert.NotEqual(other.GetIeHandle(), ie.GetIeHandle());
            other.Quit();
            ie.Quit();
            Assert.Null(ie.GetIeBrowserInterfaceByTitle("Page Two"));
        }

        [Fact]
        public void WaitsForAPageThatIsLoading()
        {
            Open("page1.html");
            Assert.True(ie.WaitForPage());
            Assert.True(ie.CheckAndWaitForPageRefresh(0));

            LoadSlowly("page2.html?delay=2500");
            Thread.Sleep(500);
            Assert.False(ie.CheckAndWaitForPageRefresh(1));
            ie.WaitForPageLoad();
            Assert.Equal("Page Two", ie.GetLocationName());

            LoadSlowly("page1.html?delay=1500");
            Thread.Sleep(500);
            Assert.True(ie.WaitForPage());
            Assert.Equal("Page One", ie.GetLocationName());
        }

        /// <summary>
        /// Loads the page on another thread, past the driver, so that the window is busy while
        /// the test goes on.
        /// </summary>
        private Task LoadSlowly(string sPage)
        {
            SHDocVw.InternetExplorer window = null;
            foreach (SHDocVw.InternetExplorer openWindow in new SHDocVw.ShellWindowsClass())
            {
                window = openWindow.HWND == ie.GetIeHandle() ? openWindow : window;
            }
            object oUrl = sSite + sPage;
            object oNone = null;
            return Task.Run(() => window.Navigate2(ref oUrl, ref oNone, ref oNone, ref oNone, ref oNone));
        }

        /// <summary>
        /// Starts a slow load on another thread and stands for WaitForPage's cancel timer, which
        /// gives a wait up after 60 seconds: the wait that starts next is given up 300 ms later.
        /// </summary>
        private Task CancelNextWaitDuringSlowLoad()
        {
            Task slowLoad = LoadSlowly("page1.html?delay=1500");
            Thread.Sleep(300);
            Task.Run(() =>
            {
                Thread.Sleep(300);
                typeof(IeDriver).GetField("bWaitTimerCanceled", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ie, true);
            });
            return slowLoad;
        }

        [Fact]
        public void RecoversWhenAWaitIsGivenUp()
        {
            Open("page1.html");
            string sUrl = ie.GetLocationUrl();
            CancelNextWaitDuringSlowLoad();
            Assert.True(ie.WaitForPageForElementClick(sUrl, ie.GetElementById("next")));
            Assert.Equal("Page Two", ie.GetLocationName());

            Open("page1.html");
            CancelNextWaitDuringSlowLoad();
            Assert.True(ie.WaitForPageForInputElementClick(sUrl, (mshtml.HTMLInputElement)ie.GetElementById("sendButton")));
            Assert.Equal("Posted", ie.GetLocationName());

            Open("page1.html");
            CancelNextWaitDuringSlowLoad();
            Assert.True(ie.WaitForPageForFormElementSubmit(sUrl, (mshtml.IHTMLFormElement)ie.GetElementById("form1")));
            Assert.Equal("Posted", ie.GetLocationName());

            // Moved away from the original URL: the load is stopped and the page refreshed.
            Open("page1.html");
            Task slowLoad = CancelNextWaitDuringSlowLoad();
            Assert.True(ie.WaitForPageForElementClick(sSite + "elsewhere.html", ie.GetElementById("next")));
            slowLoad.Wait();
            Assert.Equal(sUrl, ie.GetLocationUrl());

            string sCapture = ReadFile("capture.xml");
            Assert.Contains("Attempting to re-click link", sCapture);
            Assert.Contains("Attempting to re-click button", sCapture);
            Assert.Contains("Attempting to re-submit form", sCapture);
            Assert.Contains("Attempting to refresh page", sCapture);
        }

        [Fact]
        public void FindsSetsAndClicksElements()
        {
            Open("page1.html");
            Assert.Equal("P", ie.GetElementById("note").tagName);
            Assert.Equal("a+b/c d", ie.GetHiddenElementValueFromForm("form1", "__VIEWSTATE", false));
            Assert.Equal("a%2bb%2fc+d", ie.GetHiddenElementValueFromForm("form1", "__VIEWSTATE", true));
            ie.ClickElementById("next");
            Assert.Equal("Page Two", ie.GetLocationName());
            // The first input whose text is "": on page two, its one submit button.
            ie.ClickButtonWithValue("input", "", true);
            Assert.Contains("POST /posted?from=page2", Posts());

            Open("page1.html");
            ie.ClickElementByValue("A", "Next page");
            Assert.Equal("Page Two", ie.GetLocationName());
            Open("page1.html");
            ie.SetElement("user", "set");
            ie.ClickButton("send", true);
            Assert.Contains("&user=set&", Posts());
            Open("page1.html");
            // "send" is no id: as in IE, the element of that name is found.
            ie.ClickButton2("send", true);
            Assert.Equal("Posted", ie.GetLocationName());
        }

        [Fact]
        public void ClicksLinksByTheirText()
        {
            Open("links.html");
            Assert.True(ie.ClickLink("Plain link", false));
            Assert.EndsWith("via=plain", ie.GetLocationUrl());
            Open("links.html");
            Assert.True(ie.ClickExactLink("<i>Exact</i>", false));
            Assert.EndsWith("via=exact", ie.GetLocationUrl());
            Open("links.html");
            Assert.True(ie.ClickLinkWithFilter("filtered", "kind=old", false));
            Assert.EndsWith("kind=old", ie.GetLocationUrl());
            Open("links.html");
            Assert.True(ie.ClickLinkWithoutFilter("Filtered", "kind=new", false));
            Assert.EndsWith("kind=old", ie.GetLocationUrl());
            Open("links.html");
            Assert.True(ie.ClickIconButtonLink("row2", "edit", false));
            Assert.EndsWith("via=edit2", ie.GetLocationUrl());

            Open("links.html");
            Assert.False(ie.ClickLink("Nowhere", false));
            // ClickExactLink searches the link's content only, not its address.
            Assert.False(ie.ClickExactLink("via=plain", false));
            Assert.Equal("Links", ie.GetLocationName());
        }

        [Fact]
        public void FillsEditBoxesAndCheckBoxes()
        {
            Open("page1.html");
            Assert.Equal("old", ie.GetEditBoxValue("user"));
            ie.SetEditBoxValue("user", "typed");
            Assert.Equal("typed", ie.GetEditBoxValue("user"));
            ie.ClickAndSetEditBox("user", "clicked");
            ie.ClickCheckbox("agree", false);
            ie.ClickEditBox("plan");
            ie.ClickButton("send", true);
            Assert.Contains("&user=clicked&agree=on&plan=on&", Posts());
        }

        [Fact]
        public void SelectsDropBoxOptionsByPruning()
        {
            Open("select.html");
            Assert.True(ie.SetDropBoxValue("city", "colum", false));
            Assert.False(ie.CheckPageForMessage("Akron"));
            ie.SubmitFormByName("form1", true);
            Assert.Contains("city=3", Posts());

            Open("select.html");
            Assert.Equal("Dayton", ie.SetDropBoxReturnValue("city", "Dayton", false));
            Open("select.html");
            Assert.Equal("Cleveland (North)", ie.SetDropBoxWithFilter("city", "cleveland", "north", false));
            Open("select.html");
            Assert.Equal("Columbus (Central, State)", ie.SetDropBoxWithFilters("city", "Columbus", "Central", "State", false));
            Assert.False(ie.CheckPageForMessage("Cleveland"));
            ie.FireEventForDropBox("city", "onchange", false);
            Assert.Equal("Changed", ie.GetLocationName());
        }

        [Fact]
        public void DropBoxWithoutTheOptionIsEmptiedAndNotFound()
        {
            Open("select.html");
            Assert.False(ie.SetDropBoxValue("city", "Toledo", false));
            Assert.False(ie.CheckPageForMessage("Dayton"));
            Open("select.html");
            Assert.Equal("", ie.SetDropBoxReturnValue("county", "Akron", false));
        }

        [Fact]
        public void FillsAndSubmitsFormsInFrames()
        {
            Open("frames.html");
            ArrayList alFrames = new ArrayList { "bottom" };
            ie.SetEditBoxInFrame(alFrames, "user", "framed");
            ie.SubmitFormInFrame(alFrames, "form1");
            Assert.Contains("&user=framed", Posts());

            Open("page1.html");
            Assert.True(ie.SubmitFormByName("form1", true));
            Assert.Equal("Posted", ie.GetLocationName());
        }

        [Fact]
        public void ReadsThePageText()
        {
            Open("page1.html");
            Assert.True(ie.CheckPageForMessage("FIRST page text"));
            Assert.True(ie.CheckPageForError("First page"));
            Assert.False(ie.CheckPageForError("Second page text"));
            Assert.Equal("42", ie.GetBoldTextContentsInParagraph("total"));
            ie.CreateTextFileFromDocument("page.txt");
            ie.CreateHtmlFileFromDocument("page.html");
            Assert.Contains("First page text", File.ReadAllText("page.txt"));
            Assert.DoesNotContain("<p", File.ReadAllText("page.txt"));
            Assert.Contains("<p id=\"note\">First page text</p>", File.ReadAllText("page.html"));
        }

        private static string[] Fill(Action<string[]> fill)
        {
            string[] sFound = new string[3];
            fill(sFound);
            return sFound;
        }

        [Fact]
        public void CollectsFileNamesFromThePage()
        {
            Open("files.html");
            string[] sPdf = { ".pdf", null };
            string sFirstLink = "<a href=\"f/r_01-05-2024.pdf\">r_01-05-2024.pdf</a>";
            string[] sLinks = new string[3];

            Assert.Equal(new[] { sFirstLink, "<a href=\"f/old_01-07-2024.pdf\">old_01-07-2024.pdf</a>", null }, Fill(s => ie.GetFileNames(s, sPdf)));
            Assert.Equal(new[] { "r_01-05-2024.pdf", "old_01-07-2024.pdf", null }, Fill(s => ie.GetExactFileNames(s, sPdf)));
            Assert.Equal(new[] { "r_01-05-2024.pdf", "old_01-07-2024.pdf", null }, Fill(s => ie.GetFileNamesAndLinks(s, sLinks, sPdf)));
            Assert.Equal(sFirstLink, sLinks[0]);
            Assert.Equal(new[] { "old_01-07-2024.pdf", null, null }, Fill(s => ie.GetFileNamesAndLinksWithFilter(s, new string[3], sPdf, "OLD")));
            Assert.Equal(new[] { "r_01-05-2024.pdf", null, null }, Fill(s => ie.GetFileNamesAndLinksWithoutFilter(s, new string[3], sPdf, "old")));
            Assert.Equal(new[] { sFirstLink, null, null }, Fill(s => ie.GetFilteredFileLinksByAnchor(s, sPdf, "old")));
            Assert.Equal(new[] { "r_01-05-2024.pdf", null, null }, Fill(s => ie.GetFilteredFileNamesByAnchor(s, sPdf, "old")));
            Assert.Equal(new[] { "new_d.pdf", null, null }, Fill(s => ie.GetFilteredFileNamesByBoldText(s, sPdf, "old")));
            Assert.Equal(new[] { "r_01-06-2024.zip", "old_01-07-2024.pdf", null },
                Fill(s => ie.GetFileNamesByAnchorAndRange(s, new[] { ".pdf", ".zip" }, new[] { "01-06-2024", "01-07-2024" })));
            Assert.Equal(new[] { "r_01-06-2024.zip", null, null }, Fill(s => ie.GetFileNamesByTableAndRange(s, new[] { ".zip" }, new[] { "1/6/2024" })));
        }

        [Fact]
        public void FileNameSearchesStoreEachMatchOfTypeAndRange()
        {
            Open("files.html");
            // One link that holds two of the types, or two of the range items, fills two slots.
            Assert.Equal(new[] { "r_01-06-2024.zip", "r_01-06-2024.zip", null }, Fill(s => ie.GetExactFileNames(s, new[] { ".zip", "r_01-06" })));
            Assert.Equal(new[] { "r_01-06-2024.zip", "r_01-06-2024.zip", null },
                Fill(s => ie.GetFileNamesByAnchorAndRange(s, new[] { ".zip" }, new[] { "01-06", "2024" })));
            // A file link is paired with the first later cell that holds a range item.
            Assert.Equal(new[] { "r_01-05-2024.pdf", null, null }, Fill(s => ie.GetFileNamesByTableAndRange(s, new[] { ".pdf" }, new[] { "1/7/2024" })));
        }

        [Fact]
        public void RunsScriptsOnThePage()
        {
            Open("page1.html");
            ie.ExecuteJavaScript("document.getElementById('note').textContent = 'Changed by one';", false);
            Assert.True(ie.CheckPageForMessage("Changed by one"));
            ie.ExecuteJavaScript2("document.title = 'Changed by two';", false);
            Assert.Equal("Changed by two", ie.GetLocationName());
        }

        [Fact]
        public void TransfersFilesAndPostsOutsideTheBrowser()
        {
            File.WriteAllText("upload.hl7", "MSH|upload");
            ie.UploadFile(sSite + "upload", "upload.hl7");
            ie.DownloadFile(sSite + "page2.html", "download.html");
            Assert.Equal(File.ReadAllText(Path.Combine(sBinFolder, "Pages", "page2.html")), File.ReadAllText("download.html"));

            Open("page1.html");
            ie.HttpPostRequest(sSite + "login");
            for (int i = 0; i < 50 && !Posts().Contains("POST /login"); i++)
            {
                Thread.Sleep(100);
            }
            string sPosts = Posts();
            Assert.Contains("filename=\"upload.hl7\"", sPosts);
            Assert.Contains("MSH|upload", sPosts);
            Assert.Contains("&__VIEWSTATE=a%2bb%2fc+d&__EVENTVALIDATION=ev1&Login1$UserName=SAMPLE.USER1", sPosts);
        }

        [Fact]
        public void HandlesWindowsOpenedByALink()
        {
            Open("links.html");
            ie.ClickLink("New window", false);
            Assert.Equal(sSite + "page1.html", ie.GetIeBrowserInterfaceByTitle("page one").LocationURL);
            Assert.True(ie.CreateTextFileFromNewIeWindow("Page One", "window.txt"));
            Assert.Contains("First page text", File.ReadAllText("window.txt"));
            Assert.Null(ie.GetIeBrowserInterfaceByTitle("Page One"));

            ie.ClickLink("New window", false);
            Assert.True(ie.CheckForAndCloseNewIeWindow("Page One"));
            Assert.False(ie.CheckForAndCloseNewIeWindow("Page One"));
            Assert.Equal("Links", ie.GetLocationName());
        }

        [Fact]
        public void LogsAndWritesTheHeartbeatOnlyWhileItIsAbsent()
        {
            ie.WriteCaptureLogMessage("Hello from the test", 0);
            Assert.Matches(@"<IedMessage>\[[^\]]+\] Hello from the test</IedMessage>", ReadFile("capture.xml"));

            ie.WriteActivityFile("First");
            ie.WriteActivityFile("Second");
            Assert.Equal("<ActMessage>First</ActMessage>", ReadFile(AutoWebBase.WEB_ECS_ACTIVITY_FILE));
        }
    }
}
