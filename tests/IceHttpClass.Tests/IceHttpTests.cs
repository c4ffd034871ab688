/*
 * xUnit tests that drive IceHttp's synchronous GET and POST helpers, its text helpers and the
 * Ice_Async_Http worker against a local HttpListener. Each test starts a Server whose handler
 * records what a request carried and writes a reply, then checks both the returned text and the
 * records. Failures are expected to come back as text starting with "Error :" rather than as
 * exceptions. The test that changes IceHttp's static settings puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IceHttpClass;
using Xunit;

namespace IceHttpClass.Tests
{
    // One class, so xunit runs these tests one at a time: one of them changes IceHttp's static settings.
    public class IceHttpTests
    {
        // An HttpListener on 127.0.0.1 with a free port; handle answers each request in turn.
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Kept as a string so it can go into the listener prefix and also serve as a proxy
            /// port.
            /// </summary>
            public readonly String Port = FreePort().ToString();
            public readonly String Url;
            public Server(Action<HttpListenerContext> handle)
            {
                // HttpListener prefixes must end with a slash, and tests append paths such as "a"
                // or "form" to Url.
                Url = "http://127.0.0.1:" + Port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread, so a GetContext still waiting does not keep the test
                // process alive.
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        // Closing the response sends what the handler wrote; once Dispose closes
                        // the listener, GetContext throws, the exception is swallowed and the loop
                        // ends because IsListening is false.
                        try { HttpListenerContext c = listener.GetContext(); handle(c); c.Response.Close(); }
                        catch (Exception) { }
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { listener.Close(); }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; stopping frees it for the
            // caller, which also uses it as an address where nothing listens.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        static void Reply(HttpListenerContext c, String body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static String Body(HttpListenerRequest r)
        {
            // Reads the body in the encoding the request declared.
            using (StreamReader reader = new StreamReader(r.InputStream, r.ContentEncoding)) return reader.ReadToEnd();
        }

        [Fact]
        public void HttpGet_SendsAgentAndRefererKeepsCookiesAndReadsUtf8()
        {
            List<String> seen = new List<String>();
            using (Server s = new Server(c =>
            {
                seen.Add(c.Request.UserAgent + "|" + c.Request.Headers["Referer"] + "|" + c.Request.Headers["Cookie"]);
                c.Response.SetCookie(new Cookie("sid", "42"));
                Reply(c, "héllo 中文");
            }))
            {
                CookieContainer jar = new CookieContainer();
                // The jar is passed by ref, so the sid=42 cookie set by this reply is sent back
                // with the second request.
                Assert.Equal("héllo 中文", IceHttp.HttpGet(s.Url + "a", new _Proxy(), ref jar, ""));
                IceHttp.HttpGet(s.Url + "b", new _Proxy(), ref jar, "http://from/");
                // The first record shows that an empty referer argument makes the request send its
                // own URL as Referer; a given referer is sent as is.
                Assert.Equal(new[] { IceHttp.UserAgent + "|" + s.Url + "a|", IceHttp.UserAgent + "|http://from/|sid=42" }, seen);
            }
        }

        [Fact]
        public void HttpPost_SendsBodyAndFollowsRedirect()
        {
            String posted = null;
            using (Server s = new Server(c =>
            {
                if (c.Request.Url.AbsolutePath == "/form")
                {
                    posted = c.Request.HttpMethod + "|" + c.Request.ContentType + "|" + c.Request.Headers["Referer"] + "|" + c.Request.ContentLength64 + "|" + Body(c.Request);
                    c.Response.Redirect("/done");
                }
                else Reply(c, "done " + c.Request.HttpMethod);
            }))
            {
                CookieContainer jar = new CookieContainer();
                // The server answers the POST with a redirect to /done, and "done GET" shows the
                // helper follows it with a GET.
                Assert.Equal("done GET", IceHttp.HttpPost(s.Url + "form", "a=1&b=%E4%B8%AD", new _Proxy(), ref jar, "http://from/"));
                // 15 is the body length in bytes: "a=1" 3, "&" 1, "b=" 2 and "%E4%B8%AD" 9, all
                // ASCII.
                Assert.Equal("POST|application/x-www-form-urlencoded|http://from/|15|a=1&b=%E4%B8%AD", posted);
            }
        }

        [Fact]
        public void Failures_ComeBackAsText()
        {
            // 204 with no body for /none, 404 for every other path.
            using (Server s = new Server(c => c.Response.StatusCode = c.Request.Url.AbsolutePath == "/none" ? 204 : 404))
            {
                CookieContainer jar = new CookieContainer();
                Assert.StartsWith("Error :", IceHttp.HttpGet(s.Url + "missing", new _Proxy(), ref jar, ""));
                // With an empty referer a 204 yields an empty string, while the same request with
                // a null referer, by GET or POST, is expected to fail as text.
                Assert.Equal("", IceHttp.HttpGet(s.Url + "none", new _Proxy(), ref jar, ""));
                Assert.StartsWith("Error :", IceHttp.HttpGet(s.Url + "none", new _Proxy(), ref jar, null));
                Assert.StartsWith("Error :", IceHttp.HttpPost(s.Url + "none", "a=1", new _Proxy(), ref jar, null));
                // A fresh free port has no listener, so the refused connection also comes back as
                // text.
                Assert.StartsWith("Error :", IceHttp.HttpGet("http://127.0.0.1:" + FreePort() + "/", new _Proxy(), ref jar, ""));
            }
        }

        [Fact]
        public void StaticSettings_ShapeLaterRequests()
        {
            String agent = IceHttp.UserAgent;
            List<String> seen = new List<String>();
            try
            {
                // Both settings are static, so every request after this point, GET or POST,
                // carries them.
                IceHttp.KeppAlive = false;
                IceHttp.UserAgent = "IceTest/1.0";
                using (Server s = new Server(c => seen.Add(c.Request.UserAgent + "|" + c.Request.KeepAlive)))
                {
                    CookieContainer jar = new CookieContainer();
                    IceHttp.HttpGet(s.Url, new _Proxy(), ref jar, "");
                    IceHttp.HttpPost(s.Url, "a=1", new _Proxy(), ref jar, "");
                }
                Assert.Equal(new[] { "IceTest/1.0|False", "IceTest/1.0|False" }, seen);
            }
            finally
            {
                // KeppAlive goes back to true, UserAgent to the value saved at the start.
                IceHttp.KeppAlive = true;
                IceHttp.UserAgent = agent;
            }
        }

        [Fact]
        public void Proxy_GetsAbsoluteUrlAndAnswersChallengeWithUserAndPassword()
        {
            List<String> seen = new List<String>();
            using (Server s = new Server(c =>
            {
                // RawUrl is the request line target, which through a proxy is the absolute target
                // URL rather than a path.
                seen.Add(c.Request.RawUrl + " " + c.Request.Headers["Proxy-Authorization"]);
                if (c.Request.Headers["Proxy-Authorization"] == null)
                {
                    // A 407 with a Basic challenge is expected to make the client retry with
                    // Proxy-Authorization, so the first record has an empty header value.
                    c.Response.StatusCode = 407;
                    c.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"t\"");
                }
                else Reply(c, "via proxy");
            }))
            {
                // Nothing listens on the target's port: only the proxy can answer. The listener binds 127.0.0.1
                // alone, so the target's host must be 127.0.0.1 too for it to take the request.
                String target = "http://127.0.0.1:" + FreePort() + "/x";
                CookieContainer jar = new CookieContainer();
                Assert.Equal("via proxy", IceHttp.HttpGet(target, new _Proxy("127.0.0.1", s.Port, "user", "pw"), ref jar, ""));
                // Basic credentials are the base64 of user:password in ASCII.
                String auth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pw"));
                Assert.Equal(new[] { target + " ", target + " " + auth }, seen);
            }
        }

        [Fact]
        public void TextHelpers_EncodeAndDecode()
        {
            // The expected text shows UTF-8 by default, lowercase hex, a space as + and & escaped.
            Assert.Equal("%e4%b8%ad+%26", IceHttp.UrlEncode("中 &"));
            // In Latin1 é is the single byte e9.
            Assert.Equal("%e9%26", IceHttp.UrlEncode("é&", Encoding.Latin1));
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&lt;/a&gt;", IceHttp.HtmlEncode("<a href=\"x\">&</a>"));
            Assert.Equal("中 A", IceHttp.UrlDecode("%e4%b8%ad+\\u0041"));
            Assert.Equal("<中>", IceHttp.HtmlDecode("&lt;\\u4e2d&gt;"));
            // An uppercase \U escape is accepted too, and the text after it is kept.
            Assert.Equal("Ab", IceHttp.UnicodeEscape("\\U0041b"));
        }

        /// <summary>
        /// Starts the request and waits up to 20 seconds for the callback, so a callback that never
        /// fires fails the assertion instead of hanging the test.
        /// </summary>
        static String RunAsync(Func<EventHandler, Ice_Async_Http> make)
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            Ice_Async_Http http = make((sender, e) => done.Set());
            http.Start();
            Assert.True(done.Wait(20000));
            return http.sResult;
        }

        [Fact]
        public void AsyncHttp_GetsOrPostsOnWorkerThread()
        {
            using (Server s = new Server(c =>
            {
                c.Response.SetCookie(new Cookie("sid", "7"));
                Reply(c, c.Request.HttpMethod + " " + Body(c.Request));
            }))
            {
                CookieContainer jar = new CookieContainer();
                // A single space as post data is expected to send a GET, and this constructor
                // takes no jar, so no sid cookie lands in jar.
                Assert.Equal("GET ", RunAsync(h => new Ice_Async_Http(s.Url, " ", "", h)));
                Assert.Null(jar.GetCookies(new Uri(s.Url))["sid"]);
                // With jar passed by ref the worker stores the sid=7 cookie from the POST reply.
                Assert.Equal("POST a=1", RunAsync(h => new Ice_Async_Http(s.Url, "a=1", "", h, ref jar)));
                Assert.Equal("7", jar.GetCookies(new Uri(s.Url))["sid"].Value);
                // Null post data is expected to give error text rather than throw.
                Assert.StartsWith("Error : ", RunAsync(h => new Ice_Async_Http(s.Url, null, "", h)));
            }
        }
    }
}
