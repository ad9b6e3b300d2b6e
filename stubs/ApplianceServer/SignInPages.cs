// Stand-in appliance: the browser sign-in of /interactive_logon, a plain form in place of the
// real sign-in service. GET /session/api?callback=URL shows the form; the POST checks the e-mail
// and password and redirects to the callback with api_key=KEY, or with error=... when refused.
using System;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApplianceServer
{
    public static class SignInPages
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/session/api", (string callback) =>
                Results.Content(
                    "<html><body><h1>Sign in</h1><form method=\"post\">" +
                    "<input type=\"hidden\" name=\"callback\" value=\"" + WebUtility.HtmlEncode(callback) + "\">" +
                    "E-mail <input name=\"email\"> Password <input name=\"password\" type=\"password\"> " +
                    "<button type=\"submit\">Sign in</button></form></body></html>",
                    "text/html"));

            app.MapPost("/session/api", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string callback = form["callback"];
                if (!Uri.TryCreate(callback, UriKind.Absolute, out var target) || !target.IsLoopback)
                {
                    return Results.BadRequest("The callback must be a loopback address");
                }
                var account = store.FindByEmail(form["email"]);
                var query = account != null && account.Password == form["password"]
                    ? "api_key=" + Uri.EscapeDataString(account.ApiKey)
                    : "error=" + Uri.EscapeDataString("Invalid e-mail or password");
                return Results.Redirect(new UriBuilder(target) { Query = query }.Uri.AbsoluteUri);
            });
        }
    }
}
