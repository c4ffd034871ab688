using System.Text;
using System.Net;
using System.IO;
using System;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.CompilerServices;

namespace IceHttpClass
{
    /// <summary>
    /// Proxy settings read by HttpPost and HttpGet. A default-constructed value has all fields
    /// null, so no proxy is applied and the request goes out directly.
    /// </summary>
    public struct _Proxy
    {
        //代理对象 Struct
        public string Proxy; //代理路由
        public string Port; //代理端口
        public string Username; //代理登陆用户名
        public string Password; //代理登陆密码
        public _Proxy(string Aproxy, string aPort, string Ausername, string Apassword)
        {
            Proxy = Aproxy;
            Port = aPort;
            Username = Ausername;
            Password = Apassword;
        }
    }
    public class IceHttp
    {				
        /*	静态数据域	*/		
        public static bool KeppAlive = true;  //是否保持连接
        public static String UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; Q312461; .NET CLR1.0.3705)"; //浏览器标识	
        /// <summary>
        /// Milliseconds for reading and writing the request and response streams: 300000 is five
        /// minutes. It is not the connection timeout, which HttpWebRequest.Timeout governs.
        /// </summary>
        public static int ReadWriteTimeout = 300000; //读写数据超时时间
        /// <summary>
        /// With ASCII, any non-ASCII character in PostData becomes '?', so callers should
        /// URL-encode such values first, for example with UrlEncode and a chosen Encoding.
        /// </summary>
        public static Encoding POST_ENCODING = Encoding.ASCII; //Post数据时编码
        public static String ContentType = "application/x-www-form-urlencoded";//Http Post Content-Type 类型		
        
        /// <summary>
        /// Returns the response body on 200 or 302, "" on other non-error statuses, and "Error :"
        /// plus the message on any exception. XCookie is attached to the request, so cookies the
        /// server sets are stored back into the caller's container.
        /// </summary>
        public static String HttpPost(string Url, string PostData, _Proxy Proxy, ref CookieContainer XCookie, String referer)
        {//Post 模式 发送数据
            //参数(Url地址,POST数据,代理设置,cookies,[Url来源])
            try
            {
                HttpWebRequest webRequest = null;
                HttpWebResponse webResponse = null;
                webRequest = (HttpWebRequest)WebRequest.Create(Url);
                webRequest.ReadWriteTimeout = ReadWriteTimeout;
                webRequest.KeepAlive = KeppAlive;
                webRequest.Accept = "*/*";
                webRequest.UserAgent = UserAgent;
                webRequest.ContentType = ContentType;
                webRequest.Method = "POST";
                byte[] bytes = POST_ENCODING.GetBytes(PostData);
                // ContentLength must hold the encoded byte count before GetRequestStream is
                // called, since the header goes out with the body.
                webRequest.ContentLength = bytes.Length;
                webRequest.AllowAutoRedirect = true;
                webRequest.CookieContainer = XCookie;
                // A blank or whitespace-only referer falls back to the URL itself. A null referer
                // throws here inside the try, so the caller gets an "Error :" string.
                if (!String.IsNullOrEmpty(referer.Trim()))
                {
                    webRequest.Referer = referer;
                }
                else
                {
                    webRequest.Referer = Url;
                }
                //代理处理
                if (Proxy.Proxy != null && !String.IsNullOrEmpty(Proxy.Proxy.Trim()))
                {
                    // The host is trimmed but the port is appended as given: Proxy " myhost " with
                    // Port "8080" gives "myhost:8080", and an empty Port leaves just "myhost".
                    String Temp = Proxy.Proxy.Trim();
                    if (Proxy.Port != null && !String.IsNullOrEmpty(Proxy.Port.Trim()))
                    {
                        Temp += ":" + Proxy.Port;
                    }
                    WebProxy tp = new WebProxy(Temp);
                    // Credentials are set only when Username is non-blank, and Password is passed
                    // unchanged, even when null.
                    if ((Proxy.Username != null) && (!String.IsNullOrEmpty(Proxy.Username.Trim())))
                    {
                        tp.Credentials = new NetworkCredential(Proxy.Username, Proxy.Password);
                    }
                    webRequest.Proxy = tp;
                }

                // Writing and closing the body stream must finish before GetResponse, which sends
                // the completed request.
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                // GetResponse throws a WebException for 4xx and 5xx statuses, so those arrive
                // through the catch. Only other statuses, such as 204, reach this empty-string
                // return.
                if (webResponse.StatusCode != HttpStatusCode.OK && webResponse.StatusCode != HttpStatusCode.Found)
                {
                    webResponse.Close();
                    return "";
                }
                String str = "";
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    StreamReader streamReader = new StreamReader(responseStream);
                    str = streamReader.ReadToEnd();
                }
                return str;
            }
            catch (System.Exception ex)
            {
                // Callers tell failure from success only by this prefix, which has no space before
                // the colon.
                return "Error :" + ex.Message;
            }
        }

        /// <summary>
        /// Same flow as HttpPost without a body: the same referer fallback, proxy handling, status
        /// check and error string. The response is read as UTF-8.
        /// </summary>
        public static String HttpGet(string Url, _Proxy Proxy, ref CookieContainer XCookie, String referer)
        {//Get 模式 发送数据
            //参数(Url地址,代理设置,cookies,[Url来源])
            try
            {
                HttpWebRequest webRequest = null;
                HttpWebResponse webResponse = null;
                webRequest = (HttpWebRequest)WebRequest.Create(Url);
                webRequest.ReadWriteTimeout = ReadWriteTimeout;
                webRequest.KeepAlive = KeppAlive;
                webRequest.Accept = "*/*";
                webRequest.UserAgent = UserAgent;
                webRequest.ContentType = ContentType;
                webRequest.Method = "GET";
                webRequest.AllowAutoRedirect = true;
                if (!String.IsNullOrEmpty(referer.Trim()))
                {
                    webRequest.Referer = referer;
                }
                else
                {
                    webRequest.Referer = Url;
                }
                webRequest.CookieContainer = XCookie;
                if (Proxy.Proxy != null && !String.IsNullOrEmpty(Proxy.Proxy.Trim()))
                {
                    String Temp = Proxy.Proxy.Trim();
                    if (Proxy.Port != null && !String.IsNullOrEmpty(Proxy.Port.Trim()))
                    {
                        Temp += ":" + Proxy.Port;
                    }
                    WebProxy tp = new WebProxy(Temp);
                    if ((Proxy.Username != null) && (!String.IsNullOrEmpty(Proxy.Username.Trim())))
                    {
                        tp.Credentials = new NetworkCredential(Proxy.Username, Proxy.Password);
                    }
                    webRequest.Proxy = tp;
                }
                // The cookie container and proxy must be set before this call, because it sends
                // the request.
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                if (webResponse.StatusCode != HttpStatusCode.OK && webResponse.StatusCode != HttpStatusCode.Found)
                {
                    webResponse.Close();
                    return "";
                }
                String str = "";
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
                    str = streamReader.ReadToEnd();
                }
                return str;
            }
            catch (System.Exception ex)
            {
                return "Error :" + ex.Message;
            }
        }
        //编码函数
        public static String UrlEncode(String sText)
        {//系统函数 Form表单URL编码
            return HttpUtility.UrlEncode(sText);
        }
        public static String UrlEncode(String sText, Encoding enc)
        {//系统函数 Form表单URL编码
            return HttpUtility.UrlEncode(sText, enc);
        }
        public static String HtmlEncode(String sText)
        {//系统函数 Html编码HTML
            return HttpUtility.HtmlEncode(sText);
        }
        //解码函数
        public static String UrlDecode(String sText)
        {//系统函数 Form表单URL解码
            String sRet = HttpUtility.UrlDecode(sText);
            if (Regex.Match(sRet, @"\\[uU]([0-9A-Fa-f]{4})").Success) //处理字符串中的\u编码
                sRet = UnicodeEscape(sRet);
            return sRet;
        }
        
        public static String HtmlDecode(String sText)
        {//系统函数 Html解码HTML
            String sRet = HttpUtility.HtmlDecode(sText);
            if (Regex.Match(sRet, @"\\[uU]([0-9A-Fa-f]{4})").Success) //处理字符串中的\u编码
                sRet = UnicodeEscape(sRet);
            return sRet;
        }
        public static String UnicodeEscape(String sIn)
        {
            Regex reUnicode = new Regex(@"\\[uU]([0-9A-Fa-f]{4})");
            sIn = reUnicode.Replace(sIn, match => ((char)Int32.Parse(match.Value.Substring(2), System.Globalization.NumberStyles.HexNumber)).ToString());
            return sIn;
        }
    }
    /// <summary>
    /// Runs one request on a new thread. Read sResult once OnData fires.
    /// </summary>
    public class Ice_Async_Http
    {
        private Thread ThreadObject;
        /// <summary>
        /// The Synchronized accessors lock the instance, so handlers can be added or removed from
        /// other threads while the worker runs.
        /// </summary>
        public event EventHandler OnData
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDataEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDataEvent -= value; }
        }
        /// <summary>
        /// Set to true in start's finally block just before OnData is raised.
        /// </summary>
        private Boolean Bend = false;
        private String Url = "";
        private String PostData = "";
        /// <summary>
        /// Holds the body, "", or an error string. It stays "" until the worker finishes.
        /// </summary>
        public String sResult = "";
        private String Referer = "";
        private CookieContainer Cookie = new CookieContainer();
        private EventHandler OnDataEvent = null;
        public Ice_Async_Http(String sUrl, String sPostData, String sReferer, EventHandler Handler)
        {//构造函数
            Url = sUrl;
            PostData = sPostData;
            Referer = sReferer;
            OnDataEvent += Handler;
            Bend = false;
        }
        /// <summary>
        /// Uses the caller's container instead of a fresh one, so cookies from earlier requests are
        /// sent and new ones are kept for later calls.
        /// </summary>
        public Ice_Async_Http(String sUrl, String sPostData, String sReferer, EventHandler Handler, ref CookieContainer Container)
        {//构造函数
            Url = sUrl;
            PostData = sPostData;
            Referer = sReferer;
            OnDataEvent += Handler;
            Bend = false;
            Cookie = Container;
        }
        public void Start()
        {
            // Each call creates and starts a new thread. The argument passed is not read by start.
            ThreadObject = new Thread(start);
            ThreadObject.Start(this);
        }
        private void start(Object Obj)
        {
            try
            {
                // Blank or whitespace-only post data selects GET. Null PostData throws here and
                // ends in the catch as "Error : " plus the message. The empty _Proxy means no
                // proxy is used.
                if (PostData.Trim() == "") 
                    sResult = IceHttp.HttpGet(Url, new _Proxy(), ref Cookie, Referer);
                else sResult = IceHttp.HttpPost(Url, PostData, new _Proxy(), ref Cookie, Referer);
            }
            catch (System.Exception Ex)
            {
                sResult = "Error : " + Ex.Message;
            }
            finally
            {
                // The flag is set before the event, so a handler sees it as true. The handler runs
                // on this worker thread, not on the thread that called Start.
                Bend = true;
                OnDataEvent?.Invoke(this, new EventArgs());
            }
        }
    }
}
