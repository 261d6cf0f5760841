/*
 * Checks that a CookieHelper constructed with null fails an asynchronous cookie lookup with
 * InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace WpfWebApp.Tests
{
    public class CookieHelperTests
    {
        [Fact]
        public async Task WithoutWebView2_Throws()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => new CookieHelper(null).GetCookieValueByNameAsync("session", "https://app.example/"));
        }
    }
}
