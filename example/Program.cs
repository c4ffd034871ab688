/*
 * Command-line demo that fetches a URL, by GET when no post data is given and by POST otherwise,
 * optionally through a proxy given as host:port. It then repeats the request on a background
 * Ice_Async_Http and waits for its callback to print the result.
 */
using System;
using System.Net;
using System.Threading;
using IceHttpClass;

namespace IceHttpExample
{
    class Program
    {
        static void Main(string[] args)
        {//例子: URL [POSTDATA] [PROXY host:port]
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- URL [POSTDATA] [PROXY host:port]");
                return;
            }
            String Url = args[0];
            String PostData = args.Length > 1 ? args[1] : "";
            _Proxy Proxy = new _Proxy();
            if (args.Length > 2)
            {
                String[] HostPort = args[2].Split(':');
                // A proxy argument without a colon gets a null port; user and password are always
                // null here.
                Proxy = new _Proxy(HostPort[0], HostPort.Length > 1 ? HostPort[1] : null, null, null);
            }
            CookieContainer Cookie = new CookieContainer();
            // Post data of only whitespace counts as none, so a GET is sent.
            if (PostData.Trim() == "")
                Console.WriteLine(IceHttp.HttpGet(Url, Proxy, ref Cookie, ""));
            else Console.WriteLine(IceHttp.HttpPost(Url, PostData, Proxy, ref Cookie, ""));
            //后台请求 (不走代理)
            ManualResetEvent Done = new ManualResetEvent(false);
            Ice_Async_Http Http = new Ice_Async_Http(Url, PostData, "", (sender, e) =>
            {
                Console.WriteLine(((Ice_Async_Http)sender).sResult);
                Done.Set();
            }, ref Cookie);
            Http.Start();
            // Blocks Main until the callback has printed and set the event.
            Done.WaitOne();
        }
    }
}
