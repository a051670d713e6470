using System;
using System.Xml;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Web;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using SHDocVw;

/// <summary>
/// Summary description for IeDriver
/// </summary>
namespace AutoWeb
{
	public class IeDriver
	{
        #region Private instance variables

        private const string IED_LOG_MESSAGE = "IedMessage";

        /// <summary>
        /// Fixed heartbeat path, the agent's activity file that the watching program reads;
        /// WriteActivityFile decides when it is written.
        /// </summary>
        private const string IED_ACTIVITY_FILE = AutoWebBase.WEB_ECS_ACTIVITY_FILE;
        private const string IED_ACTIVITY_MESSAGE = "ActMessage";

        private InternetExplorer ieMain;
        public XmlTextWriter IedXmlCaptureWriter;

        /// <summary>
        /// Set by the cancel timer's thread and read by the WaitForPage loop.
        /// </summary>
        private bool bWaitTimerCanceled;

        #endregion

        #region Constructor

        /// <summary>
        /// The new browser window starts hidden; MakeVisible(true) shows it.
        /// </summary>
        public IeDriver()
        {
            // Create the class instance of IE
            this.ieMain = new InternetExplorerClass();
        }

        #endregion

        #region Destructor

        ~IeDriver()
        {
        }

        #endregion

        #region Logging methods

        /// <summary>
        /// The caller owns the writer; this class writes and flushes but never closes it.
        /// </summary>
        public void InitializeCaptureLog(XmlTextWriter XmlCaptureWriter)
        {
            this.IedXmlCaptureWriter = XmlCaptureWriter;
        }

        public void WriteCaptureLogMessage(string szLogMessage, int iMode)
        {
            if ( IedXmlCaptureWriter == null )
            {
                return;
            }

            // Time of day only, in the current culture's long time pattern; entries carry no date.
            string szTimeStamp = "[" + DateTime.Now.ToLongTimeString() + "] ";

            // The wait and cancel timers write from their own threads, so one message is written
            // at a time.
            lock (IedXmlCaptureWriter)
            {
                IedXmlCaptureWriter.WriteElementString(IED_LOG_MESSAGE, szTimeStamp + szLogMessage);
                // Flushed after every message so the log on disk stays current even if the process
                // ends abruptly.
                IedXmlCaptureWriter.Flush();
            }
        }

        /// <summary>
        /// Writes only when the file is absent. An existing file is left as it is, so a new message
        /// appears only after the reader has removed the file. Called from timer threads as well as
        /// from the caller's thread.
        /// </summary>
        public void WriteActivityFile(string szMessage)
        {
            // Create the file with the progress message to be read by a 3rd party application to acknowledge 
            // that the Web Driver is active and has not crashed

            if ( !File.Exists(IED_ACTIVITY_FILE) )
            {
                // A null encoding gives UTF-8. The folder in IED_ACTIVITY_FILE must exist or this
                // throws; inside a timer handler System.Timers.Timer swallows that exception and
                // the wait goes on.
                XmlTextWriter XmlWriter = new XmlTextWriter(IED_ACTIVITY_FILE, null);
                XmlWriter.Formatting = Formatting.Indented;
                XmlWriter.WriteElementString(IED_ACTIVITY_MESSAGE, szMessage);
                XmlWriter.Close();
            }
        }

        #endregion//Logging methods

        #region Hwnd / Window handle methods

        public int GetIeHandle()
        {
            // HWND of the top-level browser window, as an int.
            return ieMain.HWND;
        }

        #endregion

        #region Browser navigation methods

        public void Quit()
        {
            ieMain.Quit();
        }

        public void Stop()
        {
            ieMain.Stop();
        }

        /// <summary>
        /// Without bWait this returns true as soon as the refresh is issued.
        /// </summary>
        public bool Refresh(bool bWait)
        {
            bool bRetVal = true;

            // Issue the refresh command
            ieMain.Refresh();

            if ( bWait ) {
                bRetVal = WaitForPage();
            }

            return bRetVal;

        }

        public bool GoBack(bool bWait)
        {
            bool bRetVal = true;

            // Issue the go back command
            ieMain.GoBack();

            if ( bWait ) {
                bRetVal = WaitForPage();
            }

            return bRetVal;

        }

        public bool GoForward(bool bWait)
        {
            bool bRetVal = true;

            // Issue the go forward command
            ieMain.GoForward();

            if ( bWait ) {
                bRetVal = WaitForPage();
            }

            return bRetVal;

        }

        public string GetLocationUrl()
        {
            return ieMain.LocationURL;
        }	

        public string GetLocationName()
        {
            return ieMain.LocationName;
        }	

        #endregion

        #region Browser make visible methods

        public void MakeVisible(bool Visible)
        {
            // Activate the Explorer Browser Window
            ieMain.Visible = Visible;
        }

        #endregion 

        #region Browser open and navigate to web page methods

        /// <summary>
        /// Returns only the script-visible cookies of the current page.
        /// </summary>
        public string GetCookie()
        {
            WriteCaptureLogMessage("IE Driver method GetCookie() accessed", 0);    

			mshtml.HTMLDocument htmlDoc = ieMain.Document as mshtml.HTMLDocument;

			WriteCaptureLogMessage("IE Driver method GetCookie() complete", 0);   

            return htmlDoc.cookie;
		}

        /// <summary>
        /// Returns true only when the wait, if any, finished and the current URL starts with sUrl.
        /// A redirect to another address gives false. An address that only adds a query or fragment
        /// still matches, and the comparison is case-sensitive. With bWait false, the location is
        /// read right after Navigate2, while the previous page may still be current.
        /// </summary>
        public bool NavigateToUrl(string sUrl, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method NavigateToUrl() accessed", 0);    
            bool bRetVal = true;
            string szUrl = "";
            string szLocationName = "";
            // Missing.Value leaves the optional target frame, post data and headers unset.
            object Missing = System.Reflection.Missing.Value;
            object Url = sUrl; 
            // Navigate2 takes its arguments by ref as object, hence the boxed locals. The enum's
            // default is 0, meaning no flags.
            object Flags = default(BrowserNavConstants);

            WriteCaptureLogMessage("Attempting to access URL '" + sUrl + "'", 0);   

            ieMain.Navigate2(ref Url , ref Flags , ref Missing , ref Missing , ref Missing );

            //Wait for page to load
            if ( bWait ) {
                bRetVal = WaitForPage();
            }

            szUrl = this.GetLocationUrl();
            szLocationName = this.GetLocationName();

            WriteCaptureLogMessage("Current location URL is '" + szUrl + "'", 0);   
            WriteCaptureLogMessage("Current location name is '" + szLocationName + "'", 0);                

            if ( bRetVal )
            {
                if ( szUrl.StartsWith(sUrl) )
                {
                    WriteCaptureLogMessage("URL Match", 0);
                }
                else
                {
                    WriteCaptureLogMessage("Could not retrieve proper URL", 0);
                    bRetVal = false;
                }
            }
            else
            {
                WriteCaptureLogMessage("WaitForPage() timed out for NavigateToUrl()", 0);
            }

			WriteCaptureLogMessage("IE Driver method NavigateToUrl() complete", 0);                

            return bRetVal;


        }

        /// <summary>
        /// Issues the navigation and returns at once: no wait and no URL check.
        /// </summary>
        public void NavigateToUrl(string sUrl)
        {
            WriteCaptureLogMessage("IE Driver method simple NavigateToUrl() accessed", 0);    

            object Url = sUrl; 
            object Flags = default(BrowserNavConstants);
            object Missing = System.Reflection.Missing.Value;

            WriteCaptureLogMessage("Attempting to access URL '" + sUrl + "'", 0);               

            ieMain.Navigate2(ref Url , ref Flags , ref Missing , ref Missing , ref Missing );


            WriteCaptureLogMessage("IE Driver method simple NavigateToUrl() complete", 0);   

            return;
        }

        // This function uses the 'open' method to retrieve a URL. This method avoids navigation
        // validation and security warnings but also is not part of the IHTMLDocument2 interface,
        // so it is late bound and will require the use of invoke mechanism in the future.
        public void OpenUrl(string sUrlToOpen, bool bWait)
        {
            // Initialize a set of parameters that need to be passed to the
            // open method as type Object. 
            Object Missing = null; 
            Object Name = null; 
            Object Replace = null; 

            // Request a handle to the IHTMLDocument2 interface of the document
            // that is currently shown.
            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;

            // Call the unbindable open method of the IHTMLDocument2 interface.
            Doc.open(sUrlToOpen, Missing, Name, Replace); 

            //Wait for page to load
            if ( bWait ) {
                WaitForPage();
            }



            return;
        }

        /// <summary>
        /// Same readiness test as WaitForPage but with no cancel timer, so it returns only when the
        /// page finishes loading. The 5 s timer keeps the heartbeat going in the meantime.
        /// </summary>
        public void WaitForPageLoad()
        {
            WriteCaptureLogMessage("IE Driver method WaitForPageLoad() accessed", 0);  

            // Setup and create wait timer
            System.Timers.Timer oWaitTimer = new System.Timers.Timer();
            oWaitTimer.Elapsed += new ElapsedEventHandler(OnWaitTimer);
            oWaitTimer.Interval = 5000;
            oWaitTimer.Start();

            //Wait for page to load
            do
            {
                // Empty loop
            }
            while ( ieMain.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE || ieMain.Busy );      

            oWaitTimer.Stop();

			WriteCaptureLogMessage("IE Driver method WaitForPageLoad() complete", 0);  
        }

        /// <summary>
        /// Returns true once the browser reports READYSTATE_COMPLETE and is not busy, or false
        /// after about 60 s. The loop spins on the calling thread. Both timers raise Elapsed on
        /// thread-pool threads, which is what lets the cancel flag change while the loop runs.
        /// </summary>
        public bool WaitForPage()
        {
            WriteCaptureLogMessage("IE Driver method WaitForPage() accessed", 0);  

            // The cancel timer of an earlier wait may have fired just as that wait ended.
            this.bWaitTimerCanceled = false;

            // Setup and create wait timer
            System.Timers.Timer oWaitTimer = new System.Timers.Timer();
            oWaitTimer.Elapsed += new ElapsedEventHandler(OnWaitTimer);
            // 5000 ms with the default AutoReset, so it keeps firing every 5 s until stopped. Each
            // firing logs and writes the heartbeat file.
            oWaitTimer.Interval = 5000;
            oWaitTimer.Start();

            //Setup and create cancel timer
            System.Timers.Timer oCancelTimer = new System.Timers.Timer();
            oCancelTimer.Elapsed += new ElapsedEventHandler(OnCancelTimer);
            // 60000 ms is the cap on one wait; with AutoReset off it fires once.
            oCancelTimer.Interval = 60000;
            oCancelTimer.AutoReset = false; 
            oCancelTimer.Start();       

            //Wait for page to load
            while ( ieMain.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE || ieMain.Busy )
            {
                // Set only by OnCancelTimer, on another thread.
                if ( this.bWaitTimerCanceled == true )
                {
                    oWaitTimer.Stop();
                    oCancelTimer.Stop();
                    // Cleared here so the next wait does not end on its first pass.
                    this.bWaitTimerCanceled = false;
                    WriteCaptureLogMessage("IE Driver method WaitForPage() canceled", 0);
                    return false;
                }

            }; 
            
            // Stopping the cancel timer on the success path too keeps it from setting the flag
            // during a later wait.
            oWaitTimer.Stop();
            oCancelTimer.Stop();

            WriteCaptureLogMessage("IE Driver method WaitForPage() complete", 0);  

            return true;
        }

        private void OnWaitTimer( object oSender, ElapsedEventArgs argElapsedEvent )
        {
            WriteCaptureLogMessage("Waiting for page to load/refresh ...", 0);  

            this.WriteActivityFile("Web page loading");
            
            return;

        }

        private void OnCancelTimer ( object oSender, ElapsedEventArgs argElapsedEvent )
        {
            // Set first, so a failed write below cannot keep the wait spinning.
            this.bWaitTimerCanceled = true;

            WriteCaptureLogMessage("Could not load the web page", 0);  

            this.WriteActivityFile("Web page not loading, aborting wait operation");     

            return;

        }

        /// <summary>
        /// Polls once a second, up to iWaitTimeInSeconds times, then checks once more. With 5, the
        /// checks fall at about 0, 1, 2, 3, 4 and 5 s; with 0 or less, only the final check runs.
        /// This wait never writes the heartbeat file.
        /// </summary>
        public bool CheckAndWaitForPageRefresh(int iWaitTimeInSeconds)
        {
            WriteCaptureLogMessage("IE Driver method CheckAndWaitForPageRefresh() accessed", 0);  

            for ( int i = 0; i < iWaitTimeInSeconds; i++)
            {
                // Check for incomplete as well as busy (the state it is in is correct)
                if ( ieMain.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !ieMain.Busy ) 
                {
                    WriteCaptureLogMessage("Refreshed, IE is ready", 0);
                    WriteCaptureLogMessage("IE Driver method CheckAndWaitForPageRefresh() complete", 0);  

                    return true;
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }

            if ( ieMain.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE || ieMain.Busy ) 
            {
                WriteCaptureLogMessage("Time out waiting for refresh (wait time: " + iWaitTimeInSeconds + " seconds)", 0);
                WriteCaptureLogMessage("IE Driver method CheckAndWaitForPageRefresh() complete", 0);  

                return false;
            }

            WriteCaptureLogMessage("Stationary, IE is ready", 0);
            WriteCaptureLogMessage("IE Driver method CheckAndWaitForPageRefresh() complete", 0);  

            return true;

        }

        /// <summary>
        /// Recovery after a link click. If WaitForPage ran out and the URL has moved away from
        /// sOriginalUrl, the load is stopped and the page refreshed. If the URL is unchanged, the
        /// element is clicked again and waited for once more, so a click that did register but
        /// loads slowly is sent twice. Returns true when the first wait succeeded or the recovery
        /// step loaded.
        /// </summary>
        public bool WaitForPageForElementClick(string sOriginalUrl, mshtml.IHTMLElement htmlElement)
        {
            if ( this.WaitForPage() == false )
            {
                WriteCaptureLogMessage("WaitForPage() timed out for ClickLink()", 0);
                string sWaitUrl = this.GetLocationUrl();
                WriteCaptureLogMessage("Current URL is " + sWaitUrl + "", 0);

                if ( !(sWaitUrl.Equals(sOriginalUrl)) )
                {
                    WriteCaptureLogMessage("Attempting to refresh page", 0); 
                    this.Stop();
                    if ( this.Refresh(true) )
                    {
                        WriteCaptureLogMessage("Refresh successful", 0); 
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                else
                {
                    WriteCaptureLogMessage("Attempting to re-click link", 0);
                    htmlElement.click();

                    if ( this.WaitForPage() )
                    {
                        WriteCaptureLogMessage("Page loaded successfully", 0);
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                
            }

            return true;
        }

        /// <summary>
        /// Same recovery as WaitForPageForElementClick, for input elements.
        /// </summary>
        public bool WaitForPageForInputElementClick(string sOriginalUrl, mshtml.HTMLInputElement htmlInputElement)
        {
            if ( this.WaitForPage() == false )
            {
                WriteCaptureLogMessage("WaitForPage() timed out for ClickButton()", 0); 
                string sWaitUrl = this.GetLocationUrl();
                WriteCaptureLogMessage("Current URL is " + sWaitUrl + "", 0);

                if ( !(sWaitUrl.Equals(sOriginalUrl)) )
                {
                    WriteCaptureLogMessage("Attempting to refresh page", 0); 
                    this.Stop();
                    if ( this.Refresh(true) )
                    {
                        WriteCaptureLogMessage("Refresh successful", 0); 
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                else
                {
                    WriteCaptureLogMessage("Attempting to re-click button", 0);
                    htmlInputElement.click();

                    if ( this.WaitForPage() )
                    {
                        WriteCaptureLogMessage("Page loaded successfully", 0);
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                
            }

            return true;
        }

        /// <summary>
        /// Same recovery, but when the URL is unchanged the form is submitted again.
        /// </summary>
        public bool WaitForPageForFormElementSubmit(string sOriginalUrl, mshtml.IHTMLFormElement htmlFormElement)
        {
            if ( this.WaitForPage() == false )
            {
                WriteCaptureLogMessage("WaitForPage() timed out for ClickButton()", 0); 
                string sWaitUrl = this.GetLocationUrl();
                WriteCaptureLogMessage("Current URL is " + sWaitUrl + "", 0);

                if ( !(sWaitUrl.Equals(sOriginalUrl)) )
                {
                    WriteCaptureLogMessage("Attempting to refresh page", 0); 
                    this.Stop();
                    if ( this.Refresh(true) )
                    {
                        WriteCaptureLogMessage("Refresh successful", 0); 
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                else
                {
                    WriteCaptureLogMessage("Attempting to re-submit form", 0);
                    htmlFormElement.submit();

                    if ( this.WaitForPage() )
                    {
                        WriteCaptureLogMessage("Page loaded successfully", 0);
                        return true;
                    }
                    else
                    {
                        WriteCaptureLogMessage("Page cannot currently load", 0);
                        return false;
                    }
                }
                
            }

            return true;
        }

        #endregion

        #region Element search selection methods

        /// <summary>
        /// Returns the first element whose name or id is sElementName. The as-cast gives null for
        /// anything that is not an HTMLInputElement, including a missing element, and the callers
        /// use the result directly, so they throw in that case.
        /// </summary>
        private mshtml.HTMLInputElement GetElement(string sElementName)
        {
            WriteCaptureLogMessage("IE Driver method GetElement() accessed", 0);

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;

            WriteCaptureLogMessage("IE Driver method GetElement() complete", 0);

            return Document.all.item(sElementName, 0) as mshtml.HTMLInputElement;

        }

        public void SetElement(string sElementName, string sValue)
        {
            WriteCaptureLogMessage("IE Driver method SetElement() accessed", 0);

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.HTMLInputElement htmlElement = Document.all.item(sElementName, 0) as mshtml.HTMLInputElement;

            htmlElement.value = sValue;

            WriteCaptureLogMessage("IE Driver method SetElement() complete", 0);

            return;

        }
		
        /// <summary>
        /// One lookup plus up to 10 more, 1 s apart, so at most about 10 s before null is returned.
        /// The document reference is taken once, before the retries.
        /// </summary>
        public mshtml.IHTMLElement GetElementById( string sElementId )
        {

            WriteCaptureLogMessage("IE Driver method GetElementById() accessed", 0);

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElement htmlElement = Document.getElementById(sElementId);

            for (int i = 0; htmlElement == null && i < 10; i++)
            {
                Thread.Sleep(1000);
                htmlElement = Document.getElementById(sElementId);
            }

            WriteCaptureLogMessage("IE Driver method GetElementById() complete", 0);

            return htmlElement;

        }

        public void ClickElementById( string sElementId )
        {
            WriteCaptureLogMessage("IE Driver method ClickElementById() accessed", 0);

            mshtml.IHTMLElement htmlElement = this.GetElementById(sElementId);

            htmlElement.click();

            WriteCaptureLogMessage("IE Driver method ClickElementById() complete", 0);

            return;

        }

        /// <summary>
        /// Exact, case-sensitive match on outerText; the first element in document order wins.
        /// </summary>
        private mshtml.IHTMLElement GetElementByValueOnce( string sTagName, string sElementValue )
        {

            WriteCaptureLogMessage("IE Driver method GetElementByValueOnce() accessed", 0);

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlElementCollection = Document.getElementsByTagName(sTagName);

            foreach ( mshtml.IHTMLElement htmlElement in htmlElementCollection )
            {
                // Validate that the element is active
                if ( htmlElement.outerText == sElementValue )
                {
                    // Found the element
                    WriteCaptureLogMessage("IE Driver method GetElementByValueOnce() complete", 0);
                    return htmlElement;
                }

            }

            WriteCaptureLogMessage("IE Driver method GetElementByValueOnce() complete", 0);

            return null;

        }

        /// <summary>
        /// One try plus up to 10 retries 1 s apart, so null comes back after about 10 s.
        /// </summary>
        protected mshtml.IHTMLElement GetElementByValue( string sTagName, string sElementValue )
        {

            WriteCaptureLogMessage("IE Driver method GetElementByValue() accessed", 0);

            int iNumTries = 0;
            mshtml.IHTMLElement htmlElement = this.GetElementByValueOnce(sTagName, sElementValue);

            while ( htmlElement == null && iNumTries < 10 )
            {

                Thread.Sleep(1000);
                htmlElement = this.GetElementByValueOnce(sTagName, sElementValue);
                iNumTries++;

            }

            WriteCaptureLogMessage("IE Driver method GetElementByValue() complete", 0);

            return htmlElement;

        }

        /// <summary>
        /// The foreach casts every element of sTagName to HTMLInputElement, so any element of that
        /// tag that is not an input throws InvalidCastException. Only an input tag fits.
        /// </summary>
        private mshtml.HTMLInputElement GetInputElementByValueOnce( string sTagName, string sElementValue )
        {

            WriteCaptureLogMessage("IE Driver method GetInputElementByValueOnce() accessed", 0);

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlElementCollection = Document.getElementsByTagName(sTagName);

            foreach ( mshtml.HTMLInputElement htmlInputElement in htmlElementCollection )
            {
                // Validate that the element is active
                if ( htmlInputElement.outerText == sElementValue )
                {
                    // Found the element
                    WriteCaptureLogMessage("IE Driver method GetInputElementByValueOnce() complete", 0);
                    return htmlInputElement;
                }

            }

            WriteCaptureLogMessage("IE Driver method GetInputElementByValueOnce() complete", 0);

            return null;

        }

        protected mshtml.HTMLInputElement GetInputElementByValue( string sTagName, string sElementValue )
        {

            WriteCaptureLogMessage("IE Driver method GetInputElementByValue() accessed", 0);

            int iNumTries = 0;
            mshtml.HTMLInputElement htmlInputElement = this.GetInputElementByValueOnce(sTagName, sElementValue);

            while ( htmlInputElement == null && iNumTries < 10 )
            {

                Thread.Sleep(1000);
                htmlInputElement = this.GetInputElementByValueOnce(sTagName, sElementValue);
                iNumTries++;

            }

            WriteCaptureLogMessage("IE Driver method GetInputElementByValue() complete", 0);

            return htmlInputElement;

        }

        public void ClickElementByValue( string sTagName, string sElementValue )
        {

            WriteCaptureLogMessage("IE Driver method ClickElementByValue() accessed", 0);

            mshtml.IHTMLElement htmlElement = this.GetElementByValue(sTagName, sElementValue);

            htmlElement.click();

            WriteCaptureLogMessage("IE Driver method ClickElementByValue() complete", 0);

            return;
        }

        /// <summary>
        /// The form is looked up by name or id, first match. Returns "" when the form is absent or
        /// the value is null. The named field must exist and be a hidden input: a missing one
        /// yields null and the value access throws, and any other element type fails the cast. With
        /// bEncode, "a+b/c" becomes "a%2bb%2fc" and spaces become "+".
        /// </summary>
        public string GetHiddenElementValueFromForm(string sFormName, string sHiddenElementName, bool bEncode)
        {
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLFormElement htmlFormElement = Document.all.item(sFormName, 0) as mshtml.IHTMLFormElement;

            string sValue = "";

            if (htmlFormElement != null)
            {
                if (((mshtml.IHTMLInputHiddenElement)htmlFormElement.item(sHiddenElementName,0)).value != null)
                {
                    sValue = ((mshtml.IHTMLInputHiddenElement)htmlFormElement.item(sHiddenElementName,0)).value;
                }
            }

            if (bEncode)
            {
                sValue = HttpUtility.UrlEncode(sValue);
            }

            return sValue;

        }

        #endregion//Element search selection methods

        #region Operational button methods

        /// <summary>
        /// Finds the button by name or id; a miss throws at setActive. The URL is read before the
        /// click so the wait helper can tell whether the page moved. Returns true whatever the wait
        /// outcome.
        /// </summary>
        public bool ClickButton(string sButtonName, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method ButtonClick() accessed", 0);   
            mshtml.HTMLInputElement htmlInputElement = this.GetElement(sButtonName);
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0);                
            WriteCaptureLogMessage("Clicking setting active button '" + sButtonName + "'", 0);
            htmlInputElement.setActive();                
            WriteCaptureLogMessage("Clearing attributes for button '" + sButtonName + "'", 0);
            htmlInputElement.clearAttributes();           
            WriteCaptureLogMessage("Clicking on button '" + sButtonName + "'", 0);
            htmlInputElement.click();

            //Wait for page to load
            if ( bWait ) {
                this.WaitForPageForInputElementClick(sUrl, htmlInputElement);
            }

            WriteCaptureLogMessage("IE Driver method ClickButton() complete", 0);

            return true;
            
        }

        /// <summary>
        /// Looks up by id only and waits with WaitForPageLoad, which has no time limit and no
        /// recovery step.
        /// </summary>
        public bool ClickButton2(string sButtonName, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method ClickButton2() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0);    

            Document.getElementById(sButtonName).click();


            //Wait for page to load
            if ( bWait ) {
                this.WaitForPageLoad();
            }

            WriteCaptureLogMessage("IE Driver method ClickButton2() complete", 0);

            return true;
            
        }

        /// <summary>
        /// sButtonName is passed on as the tag name. The button is the input of that tag whose
        /// outerText equals sButtonValue.
        /// </summary>
        public bool ClickButtonWithValue(string sButtonName, string sButtonValue, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method ButtonClick() accessed", 0);   
            mshtml.HTMLInputElement htmlInputElement = this.GetInputElementByValue(sButtonName, sButtonValue);
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0);                
            WriteCaptureLogMessage("Clicking setting active button '" + sButtonName + "'", 0);
            htmlInputElement.setActive();                
            WriteCaptureLogMessage("Clearing attributes for button '" + sButtonName + "'", 0);
            htmlInputElement.clearAttributes();           
            WriteCaptureLogMessage("Clicking on button '" + sButtonName + "'", 0);
            htmlInputElement.click();

            //Wait for page to load
            if ( bWait ) {
                this.WaitForPageForInputElementClick(sUrl, htmlInputElement);
            }

   			WriteCaptureLogMessage("IE Driver method ClickButtonWithValue() complete", 0); 

            return true;
            
        }

        #endregion//Operational button methods

        #region Operational hyperlink methods

        /// <summary>
        /// Clicks the first anchor in document order whose outer HTML contains sLinkName, case
        /// ignored. Outer HTML includes the href and other attributes, so the text may match there
        /// rather than in the visible label. Returns true whenever a link was clicked, whatever the
        /// wait result.
        /// </summary>
        public bool ClickLink(string sLinkName, bool bWait)
        {

            WriteCaptureLogMessage("IE Driver method ClickLink() accessed", 0); 
 
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0); 

            WriteCaptureLogMessage("Searching for link '" + sLinkName + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {            
                    string sLinkText = htmlElement.outerHTML;

                    if ( sLinkText.ToUpper().IndexOf(sLinkName.ToUpper()) >= 0 )
                    {                           

                        // This has proven to work. But why?? Without this delay the link wouldn't click.
                        WriteCaptureLogMessage("Link found, clicking link '" + sLinkName + "'", 0);
                        System.Threading.Thread.Sleep(3000);
                        htmlElement.click();

                        // Wait for page to load
                        if ( bWait ) {
                            // The wait helper needs the URL read before the click to choose
                            // between refreshing and clicking again.
                            this.WaitForPageForElementClick(sUrl, htmlElement);
                            System.Threading.Thread.Sleep(2000);
                        }

                        WriteCaptureLogMessage("IE Driver method ClickLink() complete", 0); 
                        
                        return true;
                    }
                }
            }
            
            WriteCaptureLogMessage("Link '" + sLinkName + "' not found", 0);
            WriteCaptureLogMessage("IE Driver method ClickLink() complete", 0);

            return false;
        }

        /// <summary>
        /// Same as ClickLink but searches the anchor's inner HTML, the link content only. It is
        /// still a case-insensitive substring match, not equality.
        /// </summary>
        public bool ClickExactLink(string sLinkName, bool bWait)
        {

            WriteCaptureLogMessage("IE Driver method ClickExactLink() accessed", 0); 
 
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0); 

            WriteCaptureLogMessage("Searching for link '" + sLinkName + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {            
                    string sLinkText = htmlElement.innerHTML;

                    if ( sLinkText.ToUpper().IndexOf(sLinkName.ToUpper()) >= 0 )
                    {                           

                        // This has proven to work. But why?? Without this delay the link wouldn't click.
                        WriteCaptureLogMessage("Link found, clicking link '" + sLinkName + "'", 0);
                        System.Threading.Thread.Sleep(3000);
                        htmlElement.click();

                        // Wait for page to load
                        if ( bWait ) {
                            this.WaitForPageForElementClick(sUrl, htmlElement);
                            System.Threading.Thread.Sleep(2000);
                        }

                        WriteCaptureLogMessage("IE Driver method ClickExactLink() complete", 0); 
                        
                        return true;
                    }
                }
            }
            
            WriteCaptureLogMessage("Link '" + sLinkName + "' not found", 0);
            WriteCaptureLogMessage("IE Driver method ClickExactLink() complete", 0);

            return false;
        }

        /// <summary>
        /// Both the name and sFilter must occur in the anchor's outer HTML, case ignored.
        /// </summary>
        public bool ClickLinkWithFilter(string sLinkName, string sFilter, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method ClickLinkWithFilter() accessed", 0); 
 
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0); 

            WriteCaptureLogMessage("Searching for link '" + sLinkName + "' that contain the filter '" + sFilter + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {            
                        string sLinkHtml = htmlElement.outerHTML;

                    if ( sLinkHtml.ToUpper().IndexOf(sLinkName.ToUpper()) >= 0 && sLinkHtml.ToUpper().IndexOf(sFilter.ToUpper()) >= 0 )
                    {                           

                        // This has proven to work. But why?? Without this delay the link wouldn't click.
                        WriteCaptureLogMessage("Link found, clicking link '" + sLinkName + "'", 0);
                        System.Threading.Thread.Sleep(3000);
                        htmlElement.click();

                        // Wait for page to load
                        if ( bWait ) {
                            this.WaitForPageForElementClick(sUrl, htmlElement);
                            System.Threading.Thread.Sleep(2000);
                        }

                        WriteCaptureLogMessage("IE Driver method ClickLinkWithFilter() complete", 0); 
                        
                        return true;
                    }
                }
            }
            
            WriteCaptureLogMessage("Link '" + sLinkName + "' not found", 0);
            WriteCaptureLogMessage("IE Driver method ClickLinkWithFilter() complete", 0);

            return false;

        }

        /// <summary>
        /// Clicks the first anchor that contains sLinkName but not sFilter.
        /// </summary>
        public bool ClickLinkWithoutFilter(string sLinkName, string sFilter, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method ClickLinkWithoutFilter() accessed", 0); 
 
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;
            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0); 

            WriteCaptureLogMessage("Searching for link '" + sLinkName + "' while ignoring links with filter '" + sFilter + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {            
                    string sLinkHtml = htmlElement.outerHTML;

                    if ( sLinkHtml.ToUpper().IndexOf(sLinkName.ToUpper()) >= 0 && sLinkHtml.ToUpper().IndexOf(sFilter.ToUpper()) < 0 )
                    {                           

                        // This has proven to work. But why?? Without this delay the link wouldn't click.
                        WriteCaptureLogMessage("Link found, clicking link '" + sLinkName + "'", 0);
                        System.Threading.Thread.Sleep(3000);
                        htmlElement.click();

                        // Wait for page to load
                        if ( bWait ) {
                            this.WaitForPageForElementClick(sUrl, htmlElement);
                            System.Threading.Thread.Sleep(2000);
                        }

                        WriteCaptureLogMessage("IE Driver method ClickLinkWithoutFilter() complete", 0); 
                        
                        return true;
                    }
                }
            }
            
            WriteCaptureLogMessage("Link '" + sLinkName + "' not found", 0);
            WriteCaptureLogMessage("IE Driver method ClickLinkWithoutFilter() complete", 0);

            return false;

        }

        /// <summary>
        /// Two-step scan in document order. Once an anchor whose inner HTML equals sTargetName
        /// exactly is seen (case-sensitive), the flag stays set. From that anchor on, the first one
        /// whose outer HTML holds sButtonName, case ignored, is clicked; the target anchor itself
        /// can be that one. There is no URL recovery here, only WaitForPage.
        /// </summary>
        public bool ClickIconButtonLink(string sTargetName, string sButtonName, bool bWait)
        {

            WriteCaptureLogMessage("IE Driver method ClickIconButtonLink() accessed", 0);    
 
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            bool bFoundRow = false;           
            
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {            
                    string sLinkName = htmlElement.innerHTML;
                    if ( sLinkName.Equals(sTargetName) )
                    {
                        bFoundRow = true;
                    }

                    string sLinkText = htmlElement.outerHTML;
                    if ( bFoundRow && sLinkText.ToUpper().IndexOf(sButtonName.ToUpper()) > 0 )
                    {
                        WriteCaptureLogMessage("Clicking button icon link name '" + sLinkText + "'", 0);
                        htmlElement.click();
                        if ( bWait ) {
                            this.WaitForPage();
                            System.Threading.Thread.Sleep(2000);
                        }

                        WriteCaptureLogMessage("IE Driver method ClickIconButtonLink() complete", 0);   
                        
                        return true;
                    }
                }
            }

            WriteCaptureLogMessage("Icon Button Link not found", 0);
            WriteCaptureLogMessage("IE Driver method ClickIconButtonLink() complete", 0); 

            return false;
        }

        #endregion//Operational hyperlink methods

        #region Operational textbox methods

        /// <summary>
        /// Clicks every INPUT whose outer HTML contains sCheckBoxName (case-sensitive), not only
        /// the first. A name that is part of another input's HTML toggles that input too. With
        /// bWait, each click is waited for separately.
        /// </summary>
        public void ClickCheckbox(string sCheckBoxName, bool bWait)
        {
 
            WriteCaptureLogMessage("IE Driver method ClickCheckbox() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                // Compared as upper case, the form in which MSHTML reports HTML tag names.
                if ( htmlElement.tagName.Equals("INPUT") )
                {            
                    string sCheckBoxText = htmlElement.outerHTML;
                    if ( sCheckBoxText.IndexOf(sCheckBoxName) > 0 )
                    {
                        WriteCaptureLogMessage("Found check box '" + sCheckBoxText + "', clicking it", 0);
                        htmlElement.click();
                        if ( bWait ) {
                            this.WaitForPage();
                            System.Threading.Thread.Sleep(2000);
                        }

                    }
                }
            }

            WriteCaptureLogMessage("IE Driver method ClickCheckbox() complete", 0);  

            return;
        }

        public string GetEditBoxValue(string sEditBoxName)
        {
            WriteCaptureLogMessage("IE Driver method GetEditBoxValue() accessed", 0);
            
            mshtml.HTMLInputElement htmlInputElement = this.GetElement(sEditBoxName);

            WriteCaptureLogMessage("Retrieved value '" + htmlInputElement.value +
                "' from edit box '" + sEditBoxName + "'", 0);

            WriteCaptureLogMessage("IE Driver method GetEditBoxValue() complete", 0);

            return htmlInputElement.value;

        }

        public void SetEditBoxValue(string sEditBoxName, string sValue)
        {
            WriteCaptureLogMessage("IE Driver method EditboxSet() accessed", 0);  
            
            mshtml.HTMLInputElement htmlInputElement = this.GetElement(sEditBoxName);

            WriteCaptureLogMessage("Setting focus on edit box '" + sEditBoxName + "'", 0);
            htmlInputElement.focus();
            WriteCaptureLogMessage("Setting value '" + sValue + "' on edit box '" + sEditBoxName + "'", 0);
            htmlInputElement.value = sValue;  

            WriteCaptureLogMessage("IE Driver method EditboxSet() complete", 0); 

            return;
            
        }


        public void ClickEditBox(string sEditBoxName)
        {
            WriteCaptureLogMessage("IE Driver method ClickEditBox() accessed", 0);  
            
            mshtml.HTMLInputElement htmlInputElement = this.GetElement(sEditBoxName);

            WriteCaptureLogMessage("Clicking edit box '" + sEditBoxName + "'", 0);
            htmlInputElement.click();

            WriteCaptureLogMessage("IE Driver method ClickEditBox() complete", 0); 

            return;
        }

        public void ClickAndSetEditBox(string sEditBoxName, string sValue)
        {
            WriteCaptureLogMessage("IE Driver method EditboxClickAndSet() accessed", 0);  
            
            mshtml.HTMLInputElement htmlInputElement = this.GetElement(sEditBoxName);

            WriteCaptureLogMessage("Clicking edit box '" + sEditBoxName + "'", 0);
            htmlInputElement.click();
            WriteCaptureLogMessage("Setting value '" + sValue + "' on edit box '" + sEditBoxName + "'", 0);
            htmlInputElement.value = sValue;  

            WriteCaptureLogMessage("IE Driver method EditboxClickAndSet() complete", 0);    

            return;

        }

        #endregion//Operational textbox methods

        #region Operational dropbox methods

        /// <summary>
        /// Selects by pruning rather than by setting the list's value. Each pass looks for the
        /// currently selected OPTION of a list whose HTML contains sDropBoxName. If its trimmed
        /// text starts with sSelectValue, case ignored, the method returns true. Otherwise that
        /// option is replaced with empty text and the scan starts again on a fresh element
        /// collection. It returns false when no selected option is seen, or when the selected one
        /// has blank text. Every option passed over stays removed from the page.
        /// </summary>
        public bool SetDropBoxValue(string sDropBoxName, string sSelectValue, bool bWait)
        {

            WriteCaptureLogMessage("IE Driver method SetDropBoxValue() accessed", 0);  

            bool bIsWaiting = true;
            bool bDropBoxFound = false;

            // Retry forever
            while ( bIsWaiting )
            {

                mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
                mshtml.IHTMLElementCollection htmlAll = Document.all;

                bDropBoxFound = false;

                foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
                {
                    // " SELECTED", with its leading space, is looked for in the option's own tag
                    // text. The list is matched by name anywhere in the parent's outer HTML,
                    // option texts included, so a name that appears inside another list's options
                    // matches that list too.
                    if ( htmlElement.tagName.ToUpper().Equals("OPTION") &&
                        htmlElement.outerHTML.ToUpper().IndexOf(" SELECTED") > 0 &&
                        htmlElement.parentElement.outerHTML.ToUpper().IndexOf(sDropBoxName.ToUpper()) > 0 )
                    {
                        bDropBoxFound = true;

                        // Prefix match after trimming both sides and ignoring case, so "new"
                        // accepts an option reading "  New York ".
                        if ( htmlElement.innerText.Trim().ToUpper().StartsWith(sSelectValue.Trim().ToUpper()) )
                        {
                            WriteCaptureLogMessage("Found option '" + sSelectValue + "' for drop box '" + sDropBoxName + "'", 0);
                            WriteCaptureLogMessage("IE Driver method SelectDropBoxValue() complete", 0);
                            return true;
                        }
                        else
                        {
                            // A selected option with blank text ends the search as not found
                            // instead of being removed.
                            if ( htmlElement.innerText.Trim().Length == 0 )
                            {
                                bDropBoxFound = false;
                                break;
                            }
                            else
                            {
                                // Writing outerText replaces the whole OPTION element with a text
                                // node, which takes it out of the list. The next pass then depends
                                // on another option showing up as selected.
                                htmlElement.outerText = "";
                            }
                        }


                    }
                }

                if ( !bDropBoxFound )
                {
                    WriteCaptureLogMessage("Could not find option '" + sSelectValue + "' for drop box '" + sDropBoxName + "'", 0);
                    WriteCaptureLogMessage("IE Driver method SetDropBoxValue() complete", 0);
                    return false;
                }

            }//while ( bIsWaiting )

            WriteCaptureLogMessage("IE Driver method SetDropBoxValue() complete", 0);

            return false;

        }

        /// <summary>
        /// Same pruning as SetDropBoxValue, but returns the matching option's inner HTML, or ""
        /// when none is found.
        /// </summary>
        public string SetDropBoxReturnValue(string sDropBoxName, string sSelectValue, bool bWait)
        {

            WriteCaptureLogMessage("IE Driver method SetDropBoxValue() accessed", 0);

            bool bIsWaiting = true;
            bool bDropBoxFound = false;

            // Retry forever
            while (bIsWaiting)
            {

                mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
                mshtml.IHTMLElementCollection htmlAll = Document.all;

                bDropBoxFound = false;

                foreach (mshtml.IHTMLElement htmlElement in htmlAll)
                {
                    if (htmlElement.tagName.ToUpper().Equals("OPTION") &&
                        htmlElement.outerHTML.ToUpper().IndexOf(" SELECTED") > 0 &&
                        htmlElement.parentElement.outerHTML.ToUpper().IndexOf(sDropBoxName.ToUpper()) > 0)
                    {
                        bDropBoxFound = true;

                        if (htmlElement.innerText.Trim().ToUpper().StartsWith(sSelectValue.Trim().ToUpper()))
                        {
                            WriteCaptureLogMessage("Found option '" + sSelectValue + "' for drop box '" + sDropBoxName + "'", 0);
                            WriteCaptureLogMessage("IE Driver method SetDropBoxValue() complete", 0);
                            return htmlElement.innerHTML;
                        }
                        else
                        {
                            if (htmlElement.innerText.Trim().Length == 0)
                            {
                                bDropBoxFound = false;
                                break;
                            }
                            else
                            {
                                htmlElement.outerText = "";
                            }
                        }


                    }
                }

                if (!bDropBoxFound)
                {
                    WriteCaptureLogMessage("Could not find option '" + sSelectValue + "' for drop box '" + sDropBoxName + "'", 0);
                    WriteCaptureLogMessage("IE Driver method SetDropBoxValue() complete", 0);
                    return "";
                }

            }//while ( bIsWaiting )

            WriteCaptureLogMessage("IE Driver method SetDropBoxValue() complete", 0);

            return "";

        }

        /// <summary>
        /// Same pruning as SetDropBoxValue, with a second test: sFilter must also occur in the
        /// option text after its first character. A match is the only way out. When the list runs
        /// out, the pass logs and scans again, so the caller stays blocked until a matching option
        /// is selected.
        /// </summary>
        public string SetDropBoxWithFilter(string sDropBoxName, string sSelectedValue, string sFilter, bool bWait)
        {

            bool bIsWaiting = true;
            bool bDropBoxFound = false;

            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilter() accessed", 0);

            // Retry forever
            while ( bIsWaiting )
            {

                mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
                mshtml.IHTMLElementCollection htmlAll = Document.all;

                bDropBoxFound = false;

                foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
                {
                    if ( htmlElement.tagName.ToUpper().Equals("OPTION") &&
                        htmlElement.outerHTML.ToUpper().IndexOf(" SELECTED") > 0 &&
                        htmlElement.parentElement.outerHTML.ToUpper().IndexOf(sDropBoxName.ToUpper()) > 0 )
                    {

                        bDropBoxFound = true;

                        // We found the drop box
                        WriteCaptureLogMessage("Found drop box '" + sDropBoxName + "'", 0);


                        // Example: sSelectedValue "A" with sFilter "x" accepts "A (X)". It rejects
                        // "X A", which fails the prefix test, and "A" alone, which lacks the
                        // filter.
                        if ( htmlElement.innerText.Trim().ToUpper().StartsWith(sSelectedValue.Trim().ToUpper()) && 
                            htmlElement.innerText.Trim().ToUpper().IndexOf(sFilter.Trim().ToUpper()) > 0 )
                        {
                            WriteCaptureLogMessage("Found option '" + sSelectedValue + "' with filter '" + sFilter + "'", 0);
                            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilter() complete", 0);

                            return htmlElement.innerHTML;
                        }
                        else
                        {
                            if ( htmlElement.innerText.Trim().Length == 0 )
                            {
                                break;
                            }
                            else
                            {
                                htmlElement.outerText = "";
                            }
                        }


                    }
                }

                if ( bDropBoxFound )
                {
                    WriteCaptureLogMessage("Could not find options '" + sSelectedValue + "', '" + sFilter + "'", 0);
                }
                else
                {
                    WriteCaptureLogMessage("Could not find drop box '" + sDropBoxName + "'", 0);
                }

            }//while ( bIsWaiting )

            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilter() complete", 0);

            return "";

        }

        /// <summary>
        /// Set a DropBox Selection Using Options with two String Value Filters.
        /// </summary>
        /// <param name="sDropBoxName"></param>
        /// <param name="sSelectedValue"></param>
        /// <param name="sFilter1"></param>
        /// <param name="sFilter2"></param>
        /// <param name="bWait"></param>
        /// <returns>A String Stream Value Representing the Post Back To Set a DropBox Value Based on Set Parameters</returns>
        public string SetDropBoxWithFilters(string sDropBoxName, string sSelectedValue, string sFilter1,string sFilter2, bool bWait)
        {

            // Both filters must occur after the first character of the option text, on top of the
            // prefix test. As in SetDropBoxWithFilter, the loop is left only through a match.
            bool bIsWaiting = true;
            bool bDropBoxFound = false;

            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilters() accessed", 0);

            // Retry forever
            while (bIsWaiting)
            {

                mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
                mshtml.IHTMLElementCollection htmlAll = Document.all;

                bDropBoxFound = false;

                foreach (mshtml.IHTMLElement htmlElement in htmlAll)
                {
                    if (htmlElement.tagName.ToUpper().Equals("OPTION") &&
                        htmlElement.outerHTML.ToUpper().IndexOf(" SELECTED") > 0 &&
                        htmlElement.parentElement.outerHTML.ToUpper().IndexOf(sDropBoxName.ToUpper()) > 0)
                    {

                        bDropBoxFound = true;

                        // We found the drop box
                        WriteCaptureLogMessage("Found drop box '" + sDropBoxName + "'", 0);


                        if (htmlElement.innerText.Trim().ToUpper().StartsWith(sSelectedValue.Trim().ToUpper()) &&
                            htmlElement.innerText.Trim().ToUpper().IndexOf(sFilter1.Trim().ToUpper()) > 0 &&
                            htmlElement.innerText.Trim().ToUpper().IndexOf(sFilter2.Trim().ToUpper()) > 0
                            )
                        {
                            WriteCaptureLogMessage("Found option '" + sSelectedValue + "' with filters '" + sFilter1 + "' and '" + sFilter2 + "'", 0);
                            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilters() complete", 0);

                            return htmlElement.innerHTML;
                        }
                        else
                        {
                            if (htmlElement.innerText.Trim().Length == 0) 
                            {
                                break;
                            }
                            else
                            {
                                htmlElement.outerText = "";
                            }
                        }


                    }
                }

            }//while ( bIsWaiting )

            if ( bDropBoxFound )
            {
                WriteCaptureLogMessage("Could not find options '" + sSelectedValue + "' with filters '" + sFilter1 + "' and '" + sFilter2 + "'", 0);
            }
            else
            {
                WriteCaptureLogMessage("Could not find options '" + sSelectedValue + "' with filters '" + sFilter1 + "' and '" + sFilter2 + "'", 0);
            }

            WriteCaptureLogMessage("IE Driver method SetDropBoxWithFilters() complete", 0);

            return "";

        }

        /// <summary>
        /// Fire a DropBox Event.
        /// </summary>
        public void FireEventForDropBox(string sDropBoxName, string sEventName, bool bWait)
        {
            // fireEvent takes the handler form of the name, such as "onchange". The event object is
            // made through the document that owns the list and fired at the list.
            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;
            // Takes the first element named sDropBoxName. It must be a SELECT, or DropBox is null
            // and the next line throws.
            mshtml.HTMLSelectElement DropBox = Doc.all.item(sDropBoxName, 0) as mshtml.HTMLSelectElement;

            //S Dump the Containing Document Object from the element
            mshtml.IHTMLDocument4 EleDoc = DropBox.document as mshtml.IHTMLDocument4;
            //S Create A Generic Event To Fire 
            Object oEventObject = null;
            //S Add the Event In the Event Stream.
            Object oCreateEvent = EleDoc.CreateEventObject(ref oEventObject);
            //S Simulate the Event .
            DropBox.FireEvent( sEventName, ref oCreateEvent );

            if (bWait)
            {
                this.WaitForPage();
            }

        }

        #endregion

        #region Operational form submission methods

        /// <summary>
        /// form.submit() does not raise the form's onsubmit handler, so script attached there does
        /// not run. The form is looked up by name or id, and a miss throws at submit.
        /// </summary>
        public bool SubmitFormByName(string sFormName, bool bWait)
        {
            WriteCaptureLogMessage("IE Driver method SubmitFormByName() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLFormElement htmlFormElement = Document.all.item(sFormName, 0) as mshtml.IHTMLFormElement;

            string sUrl = this.GetLocationUrl();

            WriteCaptureLogMessage("Original URL is " + sUrl + "", 0); 

            WriteCaptureLogMessage("Submitting form '" + sFormName + "'", 0); 

            htmlFormElement.submit();

            //Wait for page to load
            if ( bWait )
            {
                this.WaitForPageForFormElementSubmit(sUrl, htmlFormElement);
                System.Threading.Thread.Sleep(2000);
            }

			WriteCaptureLogMessage("IE Driver method SubmitFormByName() complete", 0); 

            return true;

        }

        #endregion//Operational form submission methods

        #region Operational web search methods

        /// <summary>
        /// Finds the first P whose outer HTML contains sFilter, case ignored. It then returns the
        /// inner HTML of the first B after it in document order, whether inside that paragraph or
        /// not. Returns "" when either one is missing.
        /// </summary>
        public string GetBoldTextContentsInParagraph(string sFilter)
        {

            string sText = "";
            bool bParagraphFound = false;

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;


            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("P") && !bParagraphFound )
                {
                    string sParagraphHtml = htmlElement.outerHTML;
                    if ( sParagraphHtml != null && sParagraphHtml.ToUpper().IndexOf(sFilter.ToUpper()) > 0 )
                    {
                        bParagraphFound = true;
                    }
                }

                if ( htmlElement.tagName.ToUpper().Equals("B") )
                {
                    if ( bParagraphFound )
                    {
                        return htmlElement.innerHTML;
                    }                    
                }
            }

            return sText;

        }

        /// <summary>
        /// document.all includes HTML and BODY, whose innerText spans the whole page, so text
        /// anywhere on the page is found at the outermost element. Case is ignored.
        /// </summary>
        public bool CheckPageForMessage(string sMessage)
        {
			WriteCaptureLogMessage("IE Driver method CheckPageForMessage() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            WriteCaptureLogMessage("Searching for message string '" + sMessage + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
 
                if ( htmlElement.innerText != null && htmlElement.innerText.ToUpper().IndexOf(sMessage.ToUpper()) >= 0)
                {
                    WriteCaptureLogMessage("Found message string '" + sMessage + "'", 0);
					WriteCaptureLogMessage("IE Driver method CheckPageForMessage() complete", 0); 
                    return true;
                }
            }


            WriteCaptureLogMessage("Message string '" + sMessage + "' was not found", 0);
			WriteCaptureLogMessage("IE Driver method CheckPageForMessage() complete", 0); 

            return false;
        }

        /// <summary>
        /// Same search as CheckPageForMessage; only the log wording differs.
        /// </summary>
        public bool CheckPageForError(string sErrorMessage)
        {
			WriteCaptureLogMessage("IE Driver method CheckPageForError() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            WriteCaptureLogMessage("Searching for error string '" + sErrorMessage + "'", 0);

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.innerText != null && htmlElement.innerText.ToUpper().IndexOf(sErrorMessage.ToUpper()) >= 0)
                {
                    WriteCaptureLogMessage("Found error string '" + sErrorMessage + "'", 0);
					WriteCaptureLogMessage("IE Driver method CheckPageForError() complete", 0); 
                    return true;
                }
            }


            WriteCaptureLogMessage("Error string '" + sErrorMessage + "' was not found", 0);
			WriteCaptureLogMessage("IE Driver method CheckPageForError() complete", 0); 
            return false;
        }

        /// <summary>
        /// StreamWriter(path) overwrites an existing file and writes UTF-8. Only the body text is
        /// saved, without markup.
        /// </summary>
        public void CreateTextFileFromDocument(string sFilePathName)
        {
            WriteCaptureLogMessage("IE Driver method CreateTextFileFromDocument() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            StreamWriter sw = new StreamWriter(sFilePathName);

            sw.Write(Document.body.innerText);

            sw.Close();

            WriteCaptureLogMessage("IE Driver method CreateTextFileFromDocument() complete", 0); 

            return;

        }

        /// <summary>
        /// Saves the body's inner HTML only; the HEAD and the BODY tag itself are left out.
        /// </summary>
        public void CreateHtmlFileFromDocument(string sFilePathName)
        {
            WriteCaptureLogMessage("IE Driver method CreateHtmlFileFromDocument() accessed", 0); 

            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            StreamWriter sw = new StreamWriter(sFilePathName);

            sw.Write(Document.body.innerHTML);

            sw.Close();

            WriteCaptureLogMessage("IE Driver method CreateHtmlFileFromDocument() complete", 0); 

            return;
        }

        /// <summary>
        /// Results go into the caller's array from index 0, in document order; slots past the last
        /// hit are left untouched. The array needs one slot per hit, and overflowing it throws
        /// IndexOutOfRangeException. A link that contains two of the types is stored twice: types
        /// {".pdf", ".zip"} and a link whose HTML holds both fill two slots. Types are matched
        /// case-insensitively anywhere in the anchor's outer HTML, href included, and null entries
        /// are skipped.
        /// </summary>
        public void GetFileNames(string[] sFileNames, string[] sFileTypes)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNames() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {
                    string sOuterHtml = htmlElement.outerHTML;

                    // check for different file types
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sOuterHtml.ToUpper().IndexOf(sFileType.ToUpper()) > 0 )
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.outerHTML + "'", 0);
                            sFileNames[j] = htmlElement.outerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFileNames() complete", 0); 

            return;

        }

        /// <summary>
        /// As GetFileNames, but stores the inner HTML, the link's content, instead of the whole
        /// tag.
        /// </summary>
        public void GetExactFileNames(string[] sFileNames, string[] sFileTypes)
        {
            WriteCaptureLogMessage("IE Driver method GetExactFileNames() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {
                    string sOuterHtml = htmlElement.outerHTML;

                    // check for different file types
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sOuterHtml.ToUpper().IndexOf(sFileType.ToUpper()) > 0 )
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetExactFileNames() complete", 0); 

            return;

        }

        /// <summary>
        /// Parallel arrays: sFileNames[j] holds the inner HTML and sFileLinks[j] the outer HTML of
        /// the same anchor, so both need the same size.
        /// </summary>
        public void GetFileNamesAndLinks(string[] sFileNames, string[] sFileLinks, string[] sFileTypes)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinks() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sOuterHtml = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sOuterHtml.ToUpper().IndexOf(sFileType.ToUpper()) > 0 )
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            sFileLinks[j] = htmlElement.outerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinks() complete", 0);
            
            return;

        }

        /// <summary>
        /// Adds the condition that sFilter occurs in the outer HTML, case ignored.
        /// </summary>
        public void GetFileNamesAndLinksWithFilter(string[] sFileNames, string[] sFileLinks, string[] sFileTypes, string sFilter)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinksWithFilter() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sElementOuterHtml = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sElementOuterHtml.ToUpper().IndexOf(sFileType.ToUpper()) > 0 && sElementOuterHtml.ToUpper().IndexOf(sFilter.ToUpper()) > 0)
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            sFileLinks[j] = htmlElement.outerHTML;
                            j++;
                        }
                    }
                }



            }

            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinksWithFilter() complete", 0);

            return;

        }

        /// <summary>
        /// Keeps only anchors whose outer HTML does not contain sFilter.
        /// </summary>
        public void GetFileNamesAndLinksWithoutFilter(string[] sFileNames, string[] sFileLinks, string[] sFileTypes, string sFilter)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinksWithoutFilter() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sElementOuterHtml = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sElementOuterHtml.ToUpper().IndexOf(sFileType.ToUpper()) > 0 && sElementOuterHtml.ToUpper().IndexOf(sFilter.ToUpper()) < 0)
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            sFileLinks[j] = htmlElement.outerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFileNamesAndLinksWithoutFilter() complete", 0);

            return;

        }

        /// <summary>
        /// Stores the outer HTML of anchors that match a type and do not contain sExcludeFilter.
        /// </summary>
        public void GetFilteredFileLinksByAnchor(string[] sFileLinks, string[] sFileTypes, string sExcludeFilter)
        {
            WriteCaptureLogMessage("IE Driver method GetFilteredFileLinksByAnchor() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;


            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sElementOuterHTML = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sElementOuterHTML.ToUpper().IndexOf(sFileType.ToUpper()) > 0 && sElementOuterHTML.ToUpper().IndexOf(sExcludeFilter.ToUpper()) < 0)
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.outerHTML + "'", 0);
                            sFileLinks[j] = htmlElement.outerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFilteredFileLinksByAnchor() complete", 0);

            return;

        }

        /// <summary>
        /// Same test as GetFilteredFileLinksByAnchor, storing the inner HTML.
        /// </summary>
        public void GetFilteredFileNamesByAnchor(string[] sFileNames, string[] sFileTypes, string sExcludeFilter)
        {
            WriteCaptureLogMessage("IE Driver method GetFilteredFileNamesByAnchor() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;


            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sElementOuterHTML = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sElementOuterHTML.ToUpper().IndexOf(sFileType.ToUpper()) > 0 && sElementOuterHTML.ToUpper().IndexOf(sExcludeFilter.ToUpper()) < 0)
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFilteredFileNamesByAnchor() complete", 0);

            return;

        }

        /// <summary>
        /// Same filtering, applied to B elements instead of anchors.
        /// </summary>
        public void GetFilteredFileNamesByBoldText(string[] sFileNames, string[] sFileTypes, string sExcludeFilter)
        {
            WriteCaptureLogMessage("IE Driver method GetFilteredFileNamesByBoldText() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;


            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("B") )
                {

                    // Check for all file types
                    string sElementOuterHTML = htmlElement.outerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sElementOuterHTML.ToUpper().IndexOf(sFileType.ToUpper()) > 0 && sElementOuterHTML.ToUpper().IndexOf(sExcludeFilter.ToUpper()) < 0)
                        {
                            WriteCaptureLogMessage("Found file name '" + htmlElement.innerHTML + "'", 0);
                            sFileNames[j] = htmlElement.innerHTML;
                            j++;
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFilteredFileNamesByBoldText() complete", 0);

            return;

        }


        /// <summary>
        /// Matches against inner HTML. An anchor is stored once for each pair of matching type and
        /// range item, so one type and two matching range items fill two slots with the same text.
        /// </summary>
        public void GetFileNamesByAnchorAndRange(string[] sFileNames, string[] sFileTypes, string[] sRange)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNamesByAnchorAndRange() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;
            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {

                if ( htmlElement.tagName.ToUpper().Equals("A") )
                {

                    // Check for all file types
                    string sElementInnerHtml = htmlElement.innerHTML;
                    foreach ( string sFileType in sFileTypes )
                    {
                        if (  sFileType != null && sElementInnerHtml.ToUpper().IndexOf(sFileType.ToUpper()) >= 0  )
                        {
                            foreach ( string sRangeItem in sRange )
                            {
                                if ( sRangeItem != null && sElementInnerHtml.ToUpper().IndexOf(sRangeItem.ToUpper()) >= 0 )
                                {
                                    WriteCaptureLogMessage("Found file name '" + sElementInnerHtml + "'", 0);
                                    sFileNames[j] = sElementInnerHtml;
                                    j++;
                                }
                            }
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFileNamesByAnchorAndRange() complete", 0);

            return;

        }

        /// <summary>
        /// Pairs a file link with a later table cell. After an anchor whose inner HTML contains a
        /// type, later anchors are skipped until a TD containing a range item turns up. The
        /// anchor's inner text is then stored and the search starts over. A cell comes before the
        /// anchors inside it in document order, so the cell holding the link is never the one
        /// tested.
        /// </summary>
        public void GetFileNamesByTableAndRange(string[] sFileNames, string[] sFileTypes, string[] sRange)
        {
            WriteCaptureLogMessage("IE Driver method GetFileNamesByTableAndRange() accessed", 0);  

            // Get the actual contents
            mshtml.HTMLDocument Document = ieMain.Document as mshtml.HTMLDocument;
            mshtml.IHTMLElementCollection htmlAll = Document.all;

            int j = 0;

            // Use string instead of pointers
            string sAnchorInnerHTML = "";
            string sAnchorInnerText = "";
            string sTableInnerHTML = "";

            // Use this flag for each element type you're looking for
            // Do this because a bold tag B might surround an A tag
            bool bFileNameFound = false; 

            foreach ( mshtml.IHTMLElement htmlElement in htmlAll  )
            {
                if ( htmlElement.tagName.ToUpper().Equals("A") && !bFileNameFound )
                {
                    sAnchorInnerHTML = htmlElement.innerHTML;
                    sAnchorInnerText = htmlElement.innerText;

                    foreach ( string sFileType in sFileTypes )
                    {
                        if ( sFileType != null && sAnchorInnerHTML.ToUpper().IndexOf(sFileType.ToUpper()) >= 0 )
                        {
                            bFileNameFound = true;
                        }
                    }
                }                    


                if ( htmlElement.tagName.ToUpper().Equals("TD") )
                {                        
                    if ( bFileNameFound )
                    {

                        sTableInnerHTML = htmlElement.innerHTML;

                        foreach ( string sRangeItem in sRange )
                        {
                            if ( sRangeItem != null && sTableInnerHTML.ToUpper().IndexOf(sRangeItem.ToUpper()) >= 0 )
                            {
                                WriteCaptureLogMessage("Found file name '" + sAnchorInnerText + "'", 0);
                                sFileNames[j] = sAnchorInnerText;
                                j++;
                                sAnchorInnerHTML = "";
                                sAnchorInnerText = "";
                                sTableInnerHTML = "";
                                bFileNameFound = false;
                            }
                        }
                    }
                }

            }

            WriteCaptureLogMessage("IE Driver method GetFileNamesByTableAndRange() complete", 0);

            return;

        }

        #endregion

        #region Operational javascript methods

        /// <summary>
        /// execCommand runs with no UI and a null value, so only commands that need neither fit.
        /// </summary>
        public void ExecuteCommand(string sCommandToExecute, bool bWait)
        {
            Object strParam = null;

            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;
            Doc.execCommand( sCommandToExecute, false, strParam);

            //Wait for page to load
            if ( bWait ) {
                this.WaitForPage();
            }

            return;

        }

        /// <summary>
        /// Doc.Script returns the window object, which is what exposes execScript.
        /// </summary>
        public void ExecuteJavaScript(string ScriptToExecute, bool bWait)
        {

            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;
            mshtml.HTMLWindow2 win = Doc.Script as mshtml.HTMLWindow2;

            win.execScript( ScriptToExecute , "javascript" );     

            //Wait for page to load
            if ( bWait ) {
                this.WaitForPage();
            }

            return;

        }

        public void ExecuteJavaScript2(string ScriptToExecute, bool bWait)
        {
            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;

            // Another way of doing the above (maybe)
            mshtml.HTMLWindow2 win = Doc.parentWindow as mshtml.HTMLWindow2;

            // execScript is part of the window interface so need to call execScript off the window variable
            win.execScript( ScriptToExecute, "javascript");        

            //Wait for page to load
            if ( bWait ) {
                this.WaitForPage();
            }

            return;

        }

        /// <summary>
        /// Invokes a global script function by name with no arguments, so ScriptToExecute is a
        /// function name, not script source.
        /// </summary>
        public void ExecuteJavaScript3(string ScriptToExecute, bool bWait)
        {
            mshtml.HTMLDocument Doc = ieMain.Document as mshtml.HTMLDocument;
            object Script = Doc.Script;
            Script.GetType().InvokeMember(ScriptToExecute, System.Reflection.BindingFlags.InvokeMethod, null, Script, null);			
            
            //Wait for page to load
            if ( bWait ) {
                this.WaitForPage();
            }

            return;

        }

        #endregion//Operational javascript methods

        #region Operational framed window methods

        /// <summary>
        /// Frame names are applied in order, outermost first, and each is looked up in the document
        /// reached so far. An empty list gives the top-level document. Entries must be strings, or
        /// the foreach cast throws.
        /// </summary>
        private mshtml.IHTMLDocument2 GetDocument2FromFrameList(ArrayList alFrameList)
        {
            mshtml.IHTMLDocument2 htmlDoc2 = ieMain.Document as mshtml.IHTMLDocument2;

            foreach ( string sFrameName in alFrameList )
            {

                mshtml.HTMLFrameBase htmlFrameBase = htmlDoc2.all.item(sFrameName, 0) as mshtml.HTMLFrameBase;
                SHDocVw.IWebBrowser2 ieFrame = htmlFrameBase as SHDocVw.IWebBrowser2;

                htmlDoc2 = ieFrame.Document as mshtml.IHTMLDocument2;

            }

            return htmlDoc2;

        }

        public void SetEditBoxInFrame(ArrayList alFrameList, string sEditBoxName, string sValue)
        {
            mshtml.IHTMLDocument2 htmlDoc2 = this.GetDocument2FromFrameList(alFrameList);

            mshtml.HTMLInputElement htmlInputElement = htmlDoc2.all.item(sEditBoxName, 0) as mshtml.HTMLInputElement;

            htmlInputElement.value = sValue;  

            return;
            
        }

        public void SubmitFormInFrame(ArrayList alFrameList, string sFormName)
        {
            mshtml.IHTMLDocument2 htmlDoc2 = this.GetDocument2FromFrameList(alFrameList);

            mshtml.IHTMLFormElement htmlFormElement = htmlDoc2.all.item(sFormName, 0) as mshtml.IHTMLFormElement;

            htmlFormElement.submit();

            return;
            
        }

        #endregion

        /// <summary>
        /// WebClient runs outside the browser session, so the browser's cookies are not sent.
        /// Failures surface as WebException.
        /// </summary>
        public void UploadFile(string sUri, string sFilePath)
        {
            WebClient oWebClient = new System.Net.WebClient();
            oWebClient.UploadFile(sUri, sFilePath);

            return;

        }

        /// <summary>
        /// DownloadFile overwrites any existing file at sFilePath.
        /// </summary>
        public void DownloadFile(string sUri, string sFilePath)
        {
            WebClient oWebClient = new System.Net.WebClient();
            oWebClient.DownloadFile(sUri, sFilePath);

            return;

        }

        #region Process other IE sessions methods

        //This just returns the interface. You can go a variety of new things with this interface.
        public InternetExplorer GetIeBrowserInterfaceByTitle(string sTitle)
        {
            // Searches every shell window for a LocationName containing sTitle, case ignored. The
            // loop runs to the end, so with several matches the last one is returned, and this
            // driver's own window is a candidate too.
            WriteCaptureLogMessage("IE Driver method GetIeBrowserInterfaceByTitle() accessed", 0);

            // Attach and return with an interface to a session, by (Window) Title.
            // Returns InternetExplorer object reference (Browser Interface), if session is found. null is returned otherwise.

            InternetExplorer IeWindow = null; // Assume session is not found until proven otherwise

            // Get list of Shell Windows
            SHDocVw.ShellWindows allBrowsers = new ShellWindowsClass();


            foreach (InternetExplorer IeWindowTemp in allBrowsers)
            {
                // Obtain possibly occupied and reserved window title
                string sLocation = IeWindowTemp.LocationName;

                if (sLocation.ToUpper().IndexOf(sTitle.ToUpper()) >= 0)
                {

                    // Obtain interface to Browser Session/Window that we are interested
                    IeWindow = IeWindowTemp;

                }
            }

            WriteCaptureLogMessage("IE Driver method GetIeBrowserInterfaceByTitle() complete", 0);

            // Return with interface reference
            return IeWindow; // null is returned if session was not found and null was not overwritten

        }

        //This closes the IE session
        public bool CheckForAndCloseNewIeWindow(string sTitle)
        {
            WriteCaptureLogMessage("IE Driver method CheckForAndCloseNewIeWindow() accessed", 0);

            bool bRetVal = false;
            InternetExplorer ieNewWindow = GetIeBrowserInterfaceByTitle(sTitle);

            if (ieNewWindow != null)
            {

                WriteCaptureLogMessage("Obtained interface to IE session '" + ieNewWindow.LocationURL + "'", 0);

                // If the last match is this driver's own window, that is the one closed.
                ieNewWindow.Quit();

                bRetVal = true;

            }

            return bRetVal;

        }

        //This writes the text from the IE session to a file
        public bool CreateTextFileFromNewIeWindow(string sTitle, string sFilePathName)
        {

            WriteCaptureLogMessage("IE Driver method CreateTextFileFromNewIeWindow() accessed", 0);

            bool bRetVal = false;
            InternetExplorer ieNewWindow = GetIeBrowserInterfaceByTitle(sTitle);

            if (ieNewWindow != null)
            {

                WriteCaptureLogMessage("Obtained interface to IE session '" + ieNewWindow.LocationURL + "'", 0);

                //Obtain a handle to HTML (Document) object in Browser Session.
                mshtml.HTMLDocument Document = ieNewWindow.Document as mshtml.HTMLDocument;

                StreamWriter sw = new StreamWriter(sFilePathName);

                sw.Write(Document.body.innerText);

                sw.Close();

                // The window is closed only after its text has been saved.
                ieNewWindow.Quit();

                bRetVal = true;
            }

            WriteCaptureLogMessage("IE Driver method CreateTextFileFromNewIeWindow() complete", 0);

            return bRetVal;

        }

        /// <summary>
        /// Asks the window for its document with the registered WM_HTML_GETOBJECT message and turns
        /// the reply into an IHTMLDocument2. A zero handle returns null without logging, and a hung
        /// window is given up after 1000 ms. Any failure, including a window that does not answer,
        /// is logged and gives null.
        /// </summary>
        public mshtml.IHTMLDocument2 GetIeDocumentFromHwnd(IntPtr hWnd)
        {

            try
            {
                uint lngMsg = 0;
                UIntPtr lRes = UIntPtr.Zero;
                mshtml.IHTMLDocument2 oDoc = null;

                if (hWnd != IntPtr.Zero)
                {
                    lngMsg = NativeWin32.RegisterWindowMessage("WM_HTML_GETOBJECT");
                    NativeWin32.SendMessageTimeout(hWnd, lngMsg, IntPtr.Zero, IntPtr.Zero, NativeWin32.SMTO_ABORTIFHUNG, 1000, out lRes);
                    if (lRes != UIntPtr.Zero)
                    {
                        oDoc = (mshtml.IHTMLDocument2)NativeWin32.ObjectFromLresult(lRes, typeof(mshtml.IHTMLDocument2).GUID, IntPtr.Zero);
                    }
                    if (oDoc == null)
                        throw new System.Runtime.InteropServices.COMException("Unable to cast an object of type " + "IHTMLDocument");
                }

                return oDoc;
            }
            catch (Exception ex)
            {
                WriteCaptureLogMessage("GetIeDocumentFromHwnd() " + ex.Message,0);
                return null;
            }
        }

        /// <summary>
        /// Throws NullReferenceException when no document could be obtained.
        /// </summary>
        public string GetInnerHtmlFromHwnd(IntPtr hWnd)
        {

            mshtml.IHTMLDocument2 iHTMLDocument2 = this.GetIeDocumentFromHwnd(hWnd);

            return iHTMLDocument2.body.innerHTML;
        }

        /// <summary>
        /// Clicks whatever element has focus in that window's document; a null document throws.
        /// </summary>
        public void ClickActiveElementFromHwnd(IntPtr hWnd)
        {

            mshtml.IHTMLDocument2 iHTMLDocument2 = this.GetIeDocumentFromHwnd(hWnd);

            iHTMLDocument2.activeElement.click();
        }

        #endregion//Process other IE sessions methods

        #region Test methods

        /// <summary>
        /// Sends the form body outside the browser, so the browser's cookies are not included.
        /// ContentLength has to be set before GetRequestStream, because HttpWebRequest refuses
        /// changes once the stream is open.
        /// </summary>
        public void HttpPostRequest(string sUrl)
		{
			// Create a new encoding.
			ASCIIEncoding encoding=new ASCIIEncoding();

			// Convert the string into an array of bytes.
            string sPostData = "";
            sPostData += "toolkitScriptManager=upLogin|Login1$LoginButton";
            sPostData += "&__LASTFOCUS=";
            sPostData += "&toolkitScriptManager_HiddenField=";
            sPostData += "&__EVENTTARGET=";
            sPostData += "&__EVENTARGUMENT=";
            // The hidden values come from the live page and are URL-encoded, so the page holding
            // form1 must be loaded.
            sPostData = sPostData + "&__VIEWSTATE=" + this.GetHiddenElementValueFromForm("form1", "__VIEWSTATE", true);
            sPostData = sPostData + "&__EVENTVALIDATION=" + this.GetHiddenElementValueFromForm("form1", "__EVENTVALIDATION", true);
            sPostData += "&Login1$UserName=SAMPLE.USER1";
            sPostData += "&Login1$Password=<PASSWORD>";
            sPostData = sPostData + "&ucCopyright$S=" + this.GetHiddenElementValueFromForm("form1", "ucCopyright$S", true);
            sPostData += "&__ASYNCPOST=true";

			byte[] bytes = encoding.GetBytes( sPostData );

			// Get reference to the request, and its parameters.
			HttpWebRequest httpWebRequest=(HttpWebRequest)WebRequest.Create(sUrl);
			
			// Set the properties for POST              
			httpWebRequest.Method = "POST";
            httpWebRequest.Accept="*/*";
            httpWebRequest.Referer = "https://odhgateway.odh.ohio.gov/Impact/Default.aspx";
            httpWebRequest.ContentType="application/x-www-form-urlencoded";
            httpWebRequest.UserAgent="Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.0; Trident/4.0; SLCC1; .NET CLR 2.0.50727; .NET CLR 1.1.4322; .NET CLR 3.5.30729; .NET CLR 3.0.30729)";
			httpWebRequest.ContentLength = bytes.Length;
			
			// Create a new request stream and write data.
			Stream requestStream = httpWebRequest.GetRequestStream();
			requestStream.Write(bytes,0,bytes.Length);
			requestStream.Close();

			// Reading the answer releases the connection for the next request.
			httpWebRequest.GetResponse().Close();

		}

        /// <summary>
        /// Like NavigateToUrl, but sends a form body and extra headers through Navigate2, which
        /// makes the navigation a POST. The hidden values and the cookie are read from the page
        /// currently loaded, so the page holding sFormName must be showing when this is called.
        /// </summary>
        public bool NavigateToUrlEx(string sUrl, bool bWait, string sFormName)
        {

            WriteCaptureLogMessage("IE Driver method NavigateToUrl() accessed", 0);

            bool bRetVal = true;
            string szUrl = "";
            string szLocationName = "";

            string sPostData = "";
            sPostData += "toolkitScriptManager=upLogin|Login1$LoginButton";
            sPostData += "&__LASTFOCUS=";
            sPostData += "&toolkitScriptManager_HiddenField=";
            sPostData += "&__EVENTTARGET=";
            sPostData += "&__EVENTARGUMENT=";
            sPostData = sPostData + "&__VIEWSTATE=" + this.GetHiddenElementValueFromForm(sFormName, "__VIEWSTATE", true);
            sPostData = sPostData + "&__EVENTVALIDATION=" + this.GetHiddenElementValueFromForm(sFormName, "__EVENTVALIDATION", true);
            sPostData += "&Login1$UserName=SAMPLE.USER1";
            sPostData += "&Login1$Password=<PASSWORD>";
            sPostData = sPostData + "&ucCopyright$S=" + this.GetHiddenElementValueFromForm(sFormName, "ucCopyright$S", true);
            sPostData += "&__ASYNCPOST=true";
            sPostData += "&Login$LoginButton.x=1";
            sPostData += "&Login$LoginButton.y=1";

            string sHeaders = "";
            sHeaders += "Accept: */*\r\n";
            sHeaders += "Accept-Language: en-us\r\n";
            sHeaders += "Referer: https://odhgateway.odh.ohio.gov/Impact/Default.aspx\r\n";
            sHeaders += "x-requested-with: XMLHttpRequest\r\n";
            sHeaders += "x-microsoftajax: Delta=true\r\n";
            sHeaders += "Content-Type: application/x-www-form-urlencoded; charset=utf-8\r\n";
            sHeaders += "Cache-Control: no-cache\r\n";
            sHeaders += "Accept-Encoding: gzip, deflate\r\n";
            sHeaders += "User-Agent: Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.0; Trident/4.0; SLCC1; .NET CLR 2.0.50727; .NET CLR 1.1.4322; .NET CLR 3.5.30729; .NET CLR 3.0.30729)\r\n";
            sHeaders += "Host: odhgateway.odh.ohio.gov\r\n";
            // The length in characters equals the byte count. The hidden values are URL-encoded,
            // the rest is plain ASCII, and the body is encoded as ASCII below.
            sHeaders += "Content-Length: " + sPostData.Length + "\r\n";
            sHeaders += "Connection: Keep-Alive\r\n";
            // GetCookie returns document.cookie of the current page, which leaves out cookies
            // flagged HttpOnly.
            sHeaders += "Cookie: " + this.GetCookie() + "\r\n";

            object Missing = System.Reflection.Missing.Value;
            object Url = sUrl; 
            object Flags = default(BrowserNavConstants);
            // Navigate2 expects the body as a byte array; passing it in place of Missing is what
            // turns the request into a POST.
            object postData = System.Text.Encoding.ASCII.GetBytes(sPostData);
            object Headers = sHeaders;

            WriteCaptureLogMessage("Attempting to access URL '" + sUrl + "'", 0);

            ieMain.Navigate2(ref Url, ref Flags, ref Missing, ref postData, ref Headers);

            //Wait for page to load
            if (bWait)
            {
                bRetVal = WaitForPage();
            }

            szUrl = this.GetLocationUrl();
            szLocationName = this.GetLocationName();

            WriteCaptureLogMessage("Current location URL is '" + szUrl + "'", 0);
            WriteCaptureLogMessage("Current location name is '" + szLocationName + "'", 0);

            if (bRetVal)
            {
                if (szUrl.StartsWith(sUrl))
                {
                    WriteCaptureLogMessage("URL Match", 0);
                }
                else
                {
                    WriteCaptureLogMessage("Could not retrieve proper URL", 0);
                    bRetVal = false;
                }
            }
            else
            {
                WriteCaptureLogMessage("WaitForPage() timed out for NavigateToUrl()", 0);
            }

            WriteCaptureLogMessage("IE Driver method NavigateToUrl() complete", 0);

            return bRetVal;

        }

        #endregion

        /// <summary>
        /// Each member is a separate bit, so flags combine with |, and 0 means none.
        /// </summary>
        public enum BrowserNavConstants : int
        {
            navOpenInNewWindow = 1,
            navNoHistory = 2,
            navNoReadFromCache = 4,
            navNoWriteToCache = 8,
            navAllowAutosearch = 16,
            navBrowserBar = 32,
            navHyperlink = 64,
            navEnforceRestricted = 128,
            navNewWindowsManaged = 256,
            navUntrustedForDownload = 512,
            navTrustedForActiveX = 1024,
            navOpenInNewTab = 2048,
            navOpenBackgroundTab = 4096,
            navKeepWordWheelText = 8192,
        }
    }
}
