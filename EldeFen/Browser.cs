/*
 * Wraps a phone web browser control and keeps its own back-navigation stack of visited Uris.
 * Browser events are marshalled to the dispatcher and feed WebBrowser_Navigating and
 * WebBrowser_Navigated. Those update the progress flag, the current Uri and the stack, then inject
 * scripts that read the page title and icon and track the hovered link. The icon address is sent
 * to an image service, and the returned bitmap name becomes PageIconImage only if the page has not
 * changed meanwhile. Navigate picks one of three paths depending on IsCompat and IsDesktopView.
 */
namespace EldeFen
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Reactive;
    using Microsoft.Phone.Tasks;
    using EldeFen.ServiceReference1;

    public partial class Browser : UserControl, INotifyPropertyChanged
    {
        #region Fields (15)
        public static readonly DependencyProperty InitialUriProperty =
            DependencyProperty.Register(
                "InitialUri",
                typeof(string),
                typeof(Browser),
                new PropertyMetadata(string.Empty));

        public string InnerUrl = "";

        /// <summary>
        /// The top of the stack is the current page. CanNavigateBack needs at least two entries.
        /// </summary>
        private readonly Stack<Uri> _NavigatingUrls = new Stack<Uri>();
        private string _PageTitle = "";
        private string _PageIcon = "";
        private string _PageIconImage = "";
        private string _CurrentUri = "";
        private bool isFirstTimeLoad = true;

        #endregion Fields

        #region Properties (16)

        public bool IsShowProgress
        {
            get { return _isShowProgress; }
            set
            {
                _isShowProgress = value;
                RaisePropertyChanged("IsShowProgress");
            }
        }

        public string PageTitle
        {
            get { return _PageTitle; }
        }

        public string PageIconImage
        {
            get { return _PageIconImage; }
            set
            {
                _PageIconImage = value;
                RaisePropertyChanged("PageIconImage");
            }
        }

        public string CurrentUri
        {
            get { return _CurrentUri; }
        }

        public bool CanNavigateBack
        {
            get
            {
                // A single entry is the current page itself, so there is nothing to go back to.
                if (_NavigatingUrls.Count > 1)
                    return true;

                return false;
            }
        }

        public string InitialUri
        {
            get { return (string)GetValue(InitialUriProperty); }
            set
            {
                SetValue(InitialUriProperty, value);
                // Also seeds CurrentUri, so TrimUri and ToString have a value before the first
                // navigation completes.
                _CurrentUri = value;
            }
        }

        public bool IsCompat
        {
            get { return _isCompat; }
            set { _isCompat = value; }
        }

        public bool IsDesktopView
        {
            get { return _isDesktopView; }
            set { _isDesktopView = value; }
        }

        public string TrimUri
        {
            get
            {
                return Trim(_CurrentUri);
            }
        }

        public static string Trim(string url)
        {
            if (url.Length > 0)
            {
                if (url.Contains("://"))
                    url = url.Substring(url.IndexOf("://") + 3);

                if (url.Contains("www."))
                    url = url.Substring(url.IndexOf("www.") + 4);

                if (url[url.Length - 1] == '/')
                    url = url.Substring(0, url.Length - 1);
            }

            return url;
        }

        #endregion Properties

        #region Constructors (1)
        bool _isShowProgress;
        private string currentLoadImageUri;

        public Browser()
        {
            this.InitializeComponent();

            // ObserveOn runs each handler on the dispatcher thread, so the handlers can touch the
            // control and raise property changes.
            Observable.FromEvent<NavigatingEventArgs>(this.WebBrowser, "Navigating")
            .ObserveOn(Deployment.Current.Dispatcher)
            .Subscribe(evt =>
            {
                this.WebBrowser_Navigating(evt);
            });

            Observable.FromEvent<NavigationEventArgs>(this.WebBrowser, "Navigated")
              .ObserveOn(Deployment.Current.Dispatcher)
              .Subscribe(evt =>
              {
                  this.WebBrowser_Navigated(evt);
              });

            Observable.FromEvent<NavigationFailedEventArgs>(this.WebBrowser, "NavigationFailed")
              .ObserveOn(Deployment.Current.Dispatcher)
              .Subscribe(evt =>
              {
                  IsShowProgress = false;
              });
        }

        #endregion Constructors

        #region Methods (19)

        private ImageServiceClient imageServiceClient;

        /// <summary>
        /// Error is tested first because reading Result rethrows the call's error. The CurrentUri
        /// check drops replies that arrive after the user has moved to another page.
        /// </summary>
        private void IconToBitmapCompleted(object sender, IconToBitmapCompletedEventArgs e)
        {
            if (e.Error == null && e.Result != string.Empty && currentLoadImageUri == CurrentUri)
                PageIconImage = "http://images.example/Bitmap/" + e.Result + ".png";
        }

        /// <summary>
        /// The service client is created and subscribed once, then reused for every icon. The
        /// current Uri is recorded so the reply can be matched to it.
        /// </summary>
        public void LoadIconImage()
        {
            if (_PageIcon != string.Empty)
            {
                currentLoadImageUri = CurrentUri;
                if (imageServiceClient == null)
                {
                    imageServiceClient = new ImageServiceClient();
                    imageServiceClient.IconToBitmapCompleted += IconToBitmapCompleted;
                }
                imageServiceClient.IconToBitmapAsync(_PageIcon);
            }
        }

        private bool _IsNavigatingBackward = false;
        private string filterUri;
        private NavigatingEventArgs currentNavigatingEventArgs;

        /// <summary>
        /// Sends a HEAD request for the target on a thread-pool thread to learn its content type.
        /// Any failure while building or sending it is ignored. The icon state is cleared right
        /// away so the previous page's icon is not shown.
        /// </summary>
        private void WebBrowser_Navigating(Microsoft.Phone.Reactive.IEvent<NavigatingEventArgs> evt)
        {
            ThreadPool.QueueUserWorkItem((func) =>
            {
                currentNavigatingEventArgs = evt.EventArgs;
                try
                {
                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(evt.EventArgs.Uri);
                    httpReq.Method = "HEAD";
                    httpReq.BeginGetResponse(new AsyncCallback(GetResponseCallback), httpReq);
                }
                catch
                {
                }
            }
            );
            IsShowProgress = true;
            _PageIcon = "";
            PageIconImage = "";
        }

        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            if (asynchronousResult.IsCompleted)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                    HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                    String ContentType = response.Headers[HttpRequestHeader.ContentType];
                    // Non-text content is handed to the system web browser task, and this control
                    // is refreshed. This happens only while the request still matches the latest
                    // Navigating event. Any exception, including a missing header, ends the
                    // callback silently.
                    if (!ContentType.Contains("text") && !ContentType.Contains("html") && (currentNavigatingEventArgs.Uri == request.RequestUri))
                    {
                        ThreadPool.QueueUserWorkItem((func) =>
                        {
                            WebBrowserTask task = new WebBrowserTask();
                            task.Uri = request.RequestUri;
                            task.Show();
                        }
                        );
                        Dispatcher.BeginInvoke(() => { RefreshBrowser(); });
                    }
                }
                catch
                {
                }
            }
        }

        public event EventHandler<NavigationEventArgs> Navigated;

        private void WebBrowser_Navigated(Microsoft.Phone.Reactive.IEvent<NavigationEventArgs> evt)
        {
            // In desktop view, a page reached by any route other than the last Navigate call is
            // requested again through Navigate, so that it carries the desktop user-agent header.
            if (IsDesktopView && evt.EventArgs.Uri.ToString() != filterUri)
            {
                Navigate(evt.EventArgs.Uri.ToString());
                return;
            }

            AddSelectedLinkScript();

            // Backward navigation pops the current page. Suppose the stack is A,B,C with C on top.
            // Landing on B leaves A,B. Landing on A pops down to A. Landing on an unknown page
            // pushes C back. That unknown page is not pushed.
            if (_IsNavigatingBackward && CanNavigateBack)
            {
                Uri toBeRemovedUri = _NavigatingUrls.Pop(); //remove current Url in the stack
                if (evt.EventArgs.Uri != _NavigatingUrls.Peek())
                {

                    if (_NavigatingUrls.Contains(evt.EventArgs.Uri))
                    {
                        while (evt.EventArgs.Uri != _NavigatingUrls.Peek())
                        {
                            _NavigatingUrls.Pop();
                        }
                    }
                    else
                    {
                        _NavigatingUrls.Push(toBeRemovedUri);
                    }
                }
                _IsNavigatingBackward = false;
            }
            else if (_NavigatingUrls.Count == 0 || _NavigatingUrls.First() != evt.EventArgs.Uri)
            {
                if (evt.EventArgs.Uri.ToString() != "about:blank")
                    _NavigatingUrls.Push(evt.EventArgs.Uri);
            }
            _CurrentUri = evt.EventArgs.Uri.ToString();
            IsShowProgress = false;

            EventHandler<NavigationEventArgs> navigated = Navigated;
            if (navigated != null)
                navigated(this, evt.EventArgs);
        }

        private void WebBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            // The navigation to InitialUri runs only on the first Loaded event, since Loaded can
            // fire again when the control re-enters the visual tree.
            if (isFirstTimeLoad)
            {
                try
                {
                    if (!String.IsNullOrEmpty(InitialUri))
                    {
                        Navigate(InitialUri);
                    }
                }
                catch
                {
                }
                isFirstTimeLoad = false;
            }
        }

        public void NavigateForward()
        {
            // Clears the backward flag so that the next Navigated event is recorded as a forward
            // step.
            _IsNavigatingBackward = false;
            try
            {
                WebBrowser.InvokeScript("execScript", "history.go(1)");
            }
            catch
            {
            }
        }

        public void RefreshBrowser()
        {
            try
            {
                // Desktop view re-navigates through Navigate so the user-agent header is sent
                // again. Otherwise the page's own history reloads it.
                if (!IsDesktopView)
                {
                    WebBrowser.InvokeScript("execScript", "history.go()");
                }
                else
                {
                    Navigate(CurrentUri);
                }
            }
            catch
            {
            }
        }

        public void NavigateBack()
        {
            // The flag is set before the script runs, so the following Navigated event is handled
            // by the backward branch of the stack logic.
            _IsNavigatingBackward = true;
            try
            {
                WebBrowser.InvokeScript("execScript", "history.go(-1)");
            }
            catch
            {
            }
        }

        /// <summary>
        /// true: fix url use legacy method
        /// </summary>
        bool _isCompat;

        bool _isDesktopView;

        private bool loadFindScript;

        private bool loadLinkScript;

        /// <summary>
        /// Remembers the requested address in filterUri for the desktop-view check in Navigated.
        /// Compatibility mode loads the local fix.htm page and keeps the real address in InnerUrl;
        /// AddSelectedLinkScript later passes it to that page's framenavigate function. All
        /// exceptions are ignored.
        /// </summary>
        public void Navigate(string Url)
        {
            try
            {
                filterUri = Url;
                if (IsCompat)
                {
                    InnerUrl = Url;
                    WebBrowser.Navigate(new Uri("/fix.htm", UriKind.Relative));
                }
                else
                {
                    string header = "";
                    if (IsDesktopView)
                    {
                        header = "user-agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                    }
                    WebBrowser.Navigate(ResolveUrl(Url), null, header);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Safely converts a string into a Uri while trying to add a schema if it is missing.
        /// </summary>
        /// <param name="testUrl">The text to convert into a Uri.</param>
        /// <returns>The Uri that was built or null if no Uri could be built.</returns>
        private static Uri ResolveUrl(string testUrl)
        {
            try
            {
                if (!testUrl.Contains(":"))
                    testUrl = "http://" + testUrl;
                return new Uri(testUrl);
            }
            catch (UriFormatException)
            {
                return null;
            }
        }

        private void AddSelectedLinkScript()
        {
            // Both flags are reset on each navigation because the new page no longer holds the
            // injected functions.
            loadFindScript = false;
            loadLinkScript = false;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (!IsCompat)
                    {

                        WebBrowser.InvokeScript("execScript", "function getTitle(){var titles = document.getElementsByTagName('title');for(var i=0; i < titles.length; i++) {return titles[i].innerHTML;}return '';} function getIcon(){var linkTags =document.getElementsByTagName('link');for(var i=0;i<linkTags.length;i++){var href=linkTags[i].getAttribute('href');if(href.toUpperCase().indexOf('.ICO')!=-1){return href;}}return '';} ");

                        GetTitle();
                        GetIcon();

                        // The link-tracking script runs after a short background delay.
                        // BackgroundWorker raises its completion on the starting dispatcher
                        // thread, and that call then queues the injection through the dispatcher
                        // again.
                        Perform(new Action(() =>
                        {
                            ExecScriptHoldLink();
                        }
                        ), 3);
                    }
                    else
                    {
                        // Backslashes are doubled before quotes are escaped. Reversing the order
                        // would double the backslash added in front of each quote.
                        string escapedUrl = (InnerUrl ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                        WebBrowser.InvokeScript("execScript", "framenavigate('" + escapedUrl + "')");
                    }
                }
                catch
                {
                }
            }
            );

        }

        private void GetTitle()
        {
            try
            {
                _PageTitle = (string)WebBrowser.InvokeScript("getTitle");
            }
            catch
            {
                _PageTitle = "";
            }
        }

        private void GetIcon()
        {
            try
            {
                _PageIcon = (string)WebBrowser.InvokeScript("getIcon");
                if (!_PageIcon.Contains("://") && _PageIcon != string.Empty) _PageIcon = ResolveUrl(WebBrowser.Source.DnsSafeHost + _PageIcon).ToString();
                LoadIconImage();
            }
            catch
            {
                _PageIcon = "";
            }
        }

        #region Find
        public void Find(string word)
        {
            Dispatcher.BeginInvoke(() =>
                {

                    try
                    {
                        // The search functions are injected once per page. P clears earlier
                        // highlights, wraps each case-insensitive match in a highlighted EM
                        // element and returns the match count, which is discarded here. An empty
                        // word only clears the highlights.
                        if (!loadFindScript)
                        {
                            WebBrowser.InvokeScript("execScript", "function restore() {  var re = new RegExp('<*[^>]EM[^>]*FOUNDWORD[^>]*>[^>]*</EM>');  var re2 = new RegExp('<*[^>]EM[^>]*>', 'g');  var m=re.exec(document.body.innerHTML);  while(m!=null)  {for (i = 0; i < m.length; i++) {var t=m[i].replace(re2,'');document.body.innerHTML=document.body.innerHTML.replace(m[i],t);}m=re.exec(document.body.innerHTML);  }} function P(s){count=0;restore();var spanTags = document.getElementsByTagName('EM');for(var i=0;i<spanTags.length;i++){if(spanTags[i].className.toUpperCase()=='FOUNDWORD'){spanTags[i].style.backgroundColor='transparent';}}if(s==='')return;srchNode(document.body,s.toUpperCase(),s.length);return count;} function srchNode(node,te,len){var pos,skip,spannode,middlebit,endbit,middleclone;skip=0;if(node.nodeType==3){pos=node.data.toUpperCase().indexOf(te);if(pos>=0){spannode=document.createElement('EM');spannode.className='FOUNDWORD';spannode.style.backgroundColor='yellow';middlebit=node.splitText(pos);endbit=middlebit.splitText(len);middleclone=middlebit.cloneNode(true);spannode.appendChild(middleclone);middlebit.parentNode.replaceChild(spannode,middlebit);count++;skip=1;}}else{if(node.nodeType==1&&node.childNodes&&node.tagName.toUpperCase()!='SCRIPT'&&node.tagName.toUpperCase()!='STYLE'){for(var child=0;child<node.childNodes.length;++child){child=child+srchNode(node.childNodes[child],te,len);}}}return skip;}var count=0,scL=0,scT=0,scBL=0,scBT=0;var w=window,doc=document;if(typeof doc.body!='undefined'&&typeof doc.body.scrollLeft!='undefined'){scBL=doc.body.scrollLeft;scBT=doc.body.scrollTop;}if(typeof doc.documentElement!='undefined'&&typeof doc.documentElement.scrollLeft!='undefined'){scL=doc.documentElement.scrollLeft;scT=doc.documentElement.scrollTop;} ");
                            loadFindScript = true;
                        }
                        WebBrowser.InvokeScript("P", word);
                    }
                    catch
                    {
                    }
                }
            );
        }

        public object InvokeScript(string scriptName)
        {
            return WebBrowser.InvokeScript(scriptName);
        }

        public object InvokeScript(string scriptName, params string[] args)
        {
            return WebBrowser.InvokeScript(scriptName, args);
        }
        #endregion

        public string GetSelectedLink()
        {
            string _currentLink = "";
            // Injects the hover-tracking script if this page does not have it yet. The injection
            // itself is queued on the dispatcher.
            if (!loadLinkScript)
            {
                ExecScriptHoldLink();
            }

            try
            {
                _currentLink = WebBrowser.InvokeScript("getCurrentLink").ToString();
                if (_currentLink == null) return "";
                if (_currentLink != string.Empty && _currentLink.Length >= 8 && !_currentLink.Substring(0, 8).Contains("://"))
                {
                    if (_currentLink[0] != '/')
                        _currentLink = WebBrowser.Source.AbsoluteUri.Substring(0, WebBrowser.Source.AbsoluteUri.LastIndexOf('/') + 1) + _currentLink;
                    else
                        _currentLink = "http://" + WebBrowser.Source.DnsSafeHost + _currentLink;
                }
            }
            catch
            {
            }
            return _currentLink;
        }

        private void ExecScriptHoldLink()
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Every anchor records its href in currentLink on mouse-over and clears it on
                    // mouse-out. getCurrentLink returns that value to GetSelectedLink.
                    WebBrowser.InvokeScript("execScript", "var currentLink=''; function resetLink(){currentLink='';}function getLink(link){currentLink=link.getAttribute('href');} function init(){var a = document.getElementsByTagName('a');for(var i=0; i < a.length; i++) {a[i].setAttribute('onmouseover','getLink(this)'); a[i].setAttribute('onmouseout','resetLink()');}} function getCurrentLink(){return currentLink;} init();");
                    loadLinkScript = true;
                }
                catch
                {
                }
            }
            );
        }

        public override string ToString()
        {
            // Shows the page title when one was read, otherwise the trimmed address. In
            // compatibility mode the title is never used, and the trimmed address is prefixed with
            // "CV:".
            if (!IsCompat)
            {
                if (_PageTitle != null && _PageTitle != string.Empty)
                    return _PageTitle;
                else
                    return TrimUri;
            }
            else
            {
                return "CV:" + TrimUri;
            }
        }

        /// <summary>
        /// Marks each cookie expired in the returned collection. It also overwrites the cookie in
        /// the page with an empty value and an expiry date in the past, under the same name and
        /// path.
        /// </summary>
        public void ClearCookies()
        {
            CookieCollection cookies = WebBrowserExtensions.GetCookies(WebBrowser);
            foreach (Cookie c in cookies)
            {
                c.Discard = true;
                c.Expired = true;
                WebBrowser.InvokeScript("execScript", "document.cookie='" + c.Name + "=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=" + c.Path + "'");
            }
        }

        /// <summary>
        /// Sleeps on a background thread, then runs the action in RunWorkerCompleted. Called from
        /// the dispatcher thread, that action therefore runs back on the UI thread.
        /// </summary>
        private void Perform(Action myMethod, int delayInMilliseconds) 
        {
            var bg = new BackgroundWorker();
            bg.DoWork += (s, e) => Thread.Sleep(delayInMilliseconds);
            bg.RunWorkerCompleted += (s, e) => myMethod();
            bg.RunWorkerAsync();
        }

        #endregion Methods


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string name)
        {
            PropertyChangedEventHandler ev = PropertyChanged;
            if (ev != null)
                ev(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
