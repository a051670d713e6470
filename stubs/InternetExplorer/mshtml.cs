// STAND-IN, not Internet Explorer's mshtml: the document and element types that IeDriver uses, over
// AngleSharp's DOM. See SHDocVw.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using AngleSharp.Dom;
using AngleSharp.Dom.Events;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Io.Dom;
using AngleSharp.Js;

namespace mshtml
{
    public interface IHTMLElementCollection : IEnumerable
    {
        object item(object name, object index);
    }

    public interface IHTMLElement
    {
        string tagName { get; }
        string outerHTML { get; }
        string innerHTML { get; }
        string innerText { get; }
        string outerText { get; set; }
        IHTMLElement parentElement { get; }
        object document { get; }
        void click();
    }

    public interface HTMLInputElement : IHTMLElement
    {
        string value { get; set; }
        void focus();
        void setActive();
        void clearAttributes();
    }

    public interface IHTMLInputHiddenElement
    {
        string value { get; set; }
    }

    public interface IHTMLFormElement
    {
        object item(object name, object index);
        void submit();
    }

    public interface HTMLSelectElement : IHTMLElement
    {
        bool FireEvent(string bstrEventName, ref object pvarEventObject);
    }

    public interface HTMLFrameBase : IHTMLElement
    {
    }

    public interface HTMLWindow2
    {
        object execScript(string code, string language);
    }

    public interface IHTMLDocument2
    {
        IHTMLElementCollection all { get; }
        IHTMLElement body { get; }
        IHTMLElement activeElement { get; }
        string cookie { get; }
        object Script { get; }
        HTMLWindow2 parentWindow { get; }
        object open(string url, object name, object features, object replace);
        bool execCommand(string cmdID, bool showUI, object value);
    }

    public interface HTMLDocument : IHTMLDocument2
    {
        IHTMLElement getElementById(string v);
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public interface IHTMLDocument4
    {
        object CreateEventObject(ref object pvarEventObject);
    }

    /// <summary>
    /// The page a window or frame shows. Its element objects are made once per element, so a frame
    /// keeps its own page.
    /// </summary>
    public class HTMLDocumentClass : HTMLDocument, IHTMLDocument4, HTMLWindow2
    {
        internal readonly IDocument page;
        internal readonly SHDocVw.Browser browser;
        private readonly Dictionary<IElement, HTMLElementClass> dictElements = new Dictionary<IElement, HTMLElementClass>();

        internal HTMLDocumentClass(IDocument page, SHDocVw.Browser browser)
        {
            this.page = page;
            this.browser = browser;
        }

        internal HTMLElementClass Wrap(IElement element)
        {
            if (element == null)
            {
                return null;
            }

            lock (dictElements)
            {
                HTMLElementClass htmlElement;
                if (!dictElements.TryGetValue(element, out htmlElement))
                {
                    if (element is IHtmlInputElement)
                        htmlElement = new HTMLInputElementClass(element, this);
                    else if (element is IHtmlFormElement)
                        htmlElement = new HTMLFormElementClass(element, this);
                    else if (element is IHtmlSelectElement)
                        htmlElement = new HTMLSelectElementClass(element, this);
                    else if (element.LocalName == "frame" || element.LocalName == "iframe")
                        htmlElement = new HTMLFrameBaseClass(element, this);
                    else
                        htmlElement = new HTMLElementClass(element, this);
                    dictElements[element] = htmlElement;
                }
                return htmlElement;
            }
        }

        public IHTMLElementCollection all { get { return new HTMLElementCollectionClass(page.All, this); } }
        public IHTMLElement body { get { return Wrap(page.Body); } }
        public IHTMLElement activeElement { get { return Wrap(page.ActiveElement); } }
        public string cookie { get { return page.Cookie; } }

        /// <summary>
        /// The script object and the parent window are the window of this page, which this object
        /// also stands for.
        /// </summary>
        public object Script { get { return this; } }
        public HTMLWindow2 parentWindow { get { return this; } }

        public object open(string url, object name, object features, object replace)
        {
            browser.Load(url);
            return browser.Document;
        }

        public bool execCommand(string cmdID, bool showUI, object value)
        {
            return page.ExecuteCommand(cmdID, showUI, value as string ?? "");
        }

        /// <summary>
        /// As Internet Explorer does, an id that no element has falls back to the first element with
        /// that name.
        /// </summary>
        public IHTMLElement getElementById(string v)
        {
            return Wrap(page.GetElementById(v)) ?? (IHTMLElement)new HTMLElementCollectionClass(page.All, this).item(v, 0);
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return new HTMLElementCollectionClass(page.GetElementsByTagName(v), this);
        }

        public object CreateEventObject(ref object pvarEventObject)
        {
            return new object();
        }

        public object execScript(string code, string language)
        {
            return page.ExecuteScript(code, "text/javascript", null);
        }
    }

    internal class HTMLElementCollectionClass : IHTMLElementCollection
    {
        private readonly List<IElement> alElements;
        private readonly HTMLDocumentClass htmlDocument;

        internal HTMLElementCollectionClass(IEnumerable<IElement> elements, HTMLDocumentClass htmlDocument)
        {
            this.alElements = new List<IElement>(elements);
            this.htmlDocument = htmlDocument;
        }

        /// <summary>
        /// The index-th element whose id or name is name, else null.
        /// </summary>
        public object item(object name, object index)
        {
            int iIndex = index is int ? (int)index : 0;
            foreach (IElement element in alElements)
            {
                if ((element.Id == (string)name || element.GetAttribute("name") == (string)name) && iIndex-- == 0)
                {
                    return htmlDocument.Wrap(element);
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (IElement element in alElements)
            {
                yield return htmlDocument.Wrap(element);
            }
        }
    }

    internal class HTMLElementClass : IHTMLElement
    {
        internal readonly IElement node;
        internal readonly HTMLDocumentClass htmlDocument;

        internal HTMLElementClass(IElement node, HTMLDocumentClass htmlDocument)
        {
            this.node = node;
            this.htmlDocument = htmlDocument;
        }

        public string tagName { get { return node.TagName.ToUpper(); } }
        public string innerHTML { get { return node.InnerHtml; } }
        public string innerText { get { return node.TextContent; } }
        public IHTMLElement parentElement { get { return htmlDocument.Wrap(node.ParentElement); } }
        public object document { get { return htmlDocument; } }

        /// <summary>
        /// The markup of the element. An option shows "selected" when it is the selected one of its
        /// list, whatever its markup said, as Internet Explorer writes it.
        /// </summary>
        public string outerHTML
        {
            get
            {
                IHtmlOptionElement option = node as IHtmlOptionElement;
                if (option == null || option.IsSelected == option.HasAttribute("selected"))
                {
                    return node.OuterHtml;
                }
                IElement copy = (IElement)node.Clone(true);
                if (option.IsSelected)
                    copy.SetAttribute("selected", "");
                else
                    copy.RemoveAttribute("selected");
                return copy.OuterHtml;
            }
        }

        /// <summary>
        /// Reads as innerText; setting it replaces the element with that text.
        /// </summary>
        public string outerText
        {
            get { return innerText; }
            set { node.Parent.ReplaceChild(node.Owner.CreateTextNode(value), node); }
        }

        /// <summary>
        /// Follows a link (target="_blank" opens a new window), submits the form of a submit or
        /// image input or submit button with that button, and toggles a check box or radio button.
        /// </summary>
        public void click()
        {
            IHtmlAnchorElement anchor = node as IHtmlAnchorElement;
            IHtmlInputElement input = node as IHtmlInputElement;
            IHtmlButtonElement button = node as IHtmlButtonElement;

            if (anchor != null && anchor.HasAttribute("href"))
            {
                DocumentRequest request = DocumentRequest.Get(new Url(anchor.Href), node, htmlDocument.page.Url);
                if (anchor.Target == "_blank")
                {
                    new SHDocVw.InternetExplorerClass().browser.Load(request, true);
                }
                else
                {
                    htmlDocument.browser.Load(request, true);
                }
            }
            else if (input != null && (input.Type == "checkbox" || input.Type == "radio"))
            {
                input.IsChecked = !input.IsChecked;
            }
            else if ((input != null && (input.Type == "submit" || input.Type == "image") && input.Form != null)
                || (button != null && button.Type == "submit" && button.Form != null))
            {
                IHtmlFormElement form = input != null ? input.Form : button.Form;
                htmlDocument.browser.Load(form.GetSubmission((IHtmlElement)node), true);
            }
        }
    }

    internal class HTMLInputElementClass : HTMLElementClass, HTMLInputElement, IHTMLInputHiddenElement
    {
        internal HTMLInputElementClass(IElement node, HTMLDocumentClass htmlDocument) : base(node, htmlDocument)
        {
        }

        /// <summary>
        /// Setting the value of a file input attaches that file, as choosing it in the file dialog
        /// would.
        /// </summary>
        public string value
        {
            get { return ((IHtmlInputElement)node).Value; }
            set
            {
                IHtmlInputElement input = (IHtmlInputElement)node;
                if (input.Type == "file")
                    input.AppendFile(value);
                else
                    input.Value = value;
            }
        }

        public void focus() { ((IHtmlElement)node).DoFocus(); }
        public void setActive() { ((IHtmlElement)node).DoFocus(); }

        /// <summary>
        /// Removes every attribute but id, name and type.
        /// </summary>
        public void clearAttributes()
        {
            foreach (IAttr attribute in new List<IAttr>(node.Attributes))
            {
                if (attribute.Name != "id" && attribute.Name != "name" && attribute.Name != "type")
                {
                    node.RemoveAttribute(attribute.Name);
                }
            }
        }
    }

    internal class HTMLFormElementClass : HTMLElementClass, IHTMLFormElement
    {
        internal HTMLFormElementClass(IElement node, HTMLDocumentClass htmlDocument) : base(node, htmlDocument)
        {
        }

        public object item(object name, object index)
        {
            return new HTMLElementCollectionClass(((IHtmlFormElement)node).Elements, htmlDocument).item(name, index);
        }

        public void submit()
        {
            htmlDocument.browser.Load(((IHtmlFormElement)node).GetSubmission(), true);
        }
    }

    internal class HTMLSelectElementClass : HTMLElementClass, HTMLSelectElement
    {
        internal HTMLSelectElementClass(IElement node, HTMLDocumentClass htmlDocument) : base(node, htmlDocument)
        {
        }

        /// <summary>
        /// Fires the event named by bstrEventName, less its "on", at the list.
        /// </summary>
        public bool FireEvent(string bstrEventName, ref object pvarEventObject)
        {
            string sType = bstrEventName.StartsWith("on") ? bstrEventName.Substring(2) : bstrEventName;
            return node.Dispatch(new Event(sType, true, true));
        }
    }

    /// <summary>
    /// A frame element is also a browser whose page is the frame's page, loaded when first asked
    /// for.
    /// </summary>
    internal class HTMLFrameBaseClass : HTMLElementClass, HTMLFrameBase, SHDocVw.IWebBrowser2
    {
        private SHDocVw.Browser frameBrowser;

        internal HTMLFrameBaseClass(IElement node, HTMLDocumentClass htmlDocument) : base(node, htmlDocument)
        {
        }

        public object Document
        {
            get
            {
                if (frameBrowser == null)
                {
                    frameBrowser = new SHDocVw.Browser();
                    frameBrowser.Load(DocumentRequest.Get(new Url(new Url(htmlDocument.page.Url), node.GetAttribute("src") ?? "")), true);
                }
                return frameBrowser.Document;
            }
        }
    }
}
