/*
 * Reads one cookie value from a WebView2 cookie manager by asking for the cookies of a given URI
 * and picking the first one whose name matches.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WpfWebApp
{
    public class CookieHelper
    {
        private readonly CoreWebView2 _webView2;
        public CookieHelper(CoreWebView2 webView2)
        {
            _webView2 = webView2;
        }
        public async System.Threading.Tasks.Task<string> GetCookieValueByNameAsync(string name, string domain)
        {
            // A null view given to the constructor is only reported here, when a lookup is
            // attempted.
            if (_webView2 == null)
                throw new InvalidOperationException("WebView2 instance is not initialized.");

            var cookies = await _webView2.CookieManager.GetCookiesAsync(domain);
            // The name match is ordinal and case-sensitive; if several cookies match, the first
            // returned wins.
            var cookie = cookies.FirstOrDefault(c => c.Name.Equals(name));
            // A missing cookie yields an empty string, never null.
            return cookie?.Value ?? string.Empty;
        }
    }
}
