/*
 * Finishes the browser half of an OAuth sign-in by acting as the code receiver the Google auth
 * library calls. Each instance picks a free loopback port when it is created and builds its
 * redirect address from that port. ReceiveCodeAsync then listens on that address, opens the
 * sign-in page in the default browser (through xdg-open where, as under Mono on Linux, the address
 * can't be opened directly) and waits for one redirect or the cancellation. It answers that
 * redirect with a short HTML page, of success unless it carries an error, and hands the code or
 * the error back to the library.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Util.Store;
using GoogleCalendar;
using System.Net.Sockets;
using System.CodeDom.Compiler;

public class CustomCodeReceiver : ICodeReceiver
{
    const string LoopbackCallbackPath = "/authorize/";
    const string LoopbackCallbackHost = "http://127.0.0.1";
    /// <summary>
    /// The port is chosen once per instance, so the RedirectUri sent in the sign-in request always
    /// matches the prefix the listener binds.
    /// </summary>
    int LoopbackCallbackPort = GetRandomUnusedPort();

    /// <summary>
    /// A port of 54321 gives the loopback host, :54321 and /authorize/ joined together. The
    /// trailing slash is needed because HttpListener only accepts prefixes that end in one.
    /// </summary>
    public string RedirectUri => string.Format("{0}:{1}{2}", LoopbackCallbackHost, LoopbackCallbackPort, LoopbackCallbackPath);

    /// <summary>
    /// Receives the authorization code by starting a local server listening for an HTTP
    /// request containing the code.
    /// </summary>
    /// <param name="url">URL for the authorization server.</param>
    /// <param name="taskCancellationToken">Cancellation token.</param>
    /// <returns>Response URL containing the code.</returns>
    public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url,CancellationToken taskCancellationToken) {
        using (HttpListener listener = new HttpListener()) {
            listener.Prefixes.Add(RedirectUri);
            listener.Start();
            try {
                Process.Start(url.Build().AbsoluteUri);
            }
            catch (System.ComponentModel.Win32Exception) {
                Process.Start(new ProcessStartInfo("xdg-open", url.Build().AbsoluteUri) { UseShellExecute = false });
            }

            // Only the first incoming request is handled. The listener stops after replying, so
            // the redirect must reach this address on that first request. A cancellation before
            // it arrives ends the wait and closes the listener.
            Task<HttpListenerContext> getContext = listener.GetContextAsync();
            await Task.WhenAny(getContext, Task.Delay(Timeout.Infinite, taskCancellationToken));
            taskCancellationToken.ThrowIfCancellationRequested();
            HttpListenerContext context = getContext.Result;
            HttpListenerResponse response = context.Response;
            string code = context.Request.QueryString.Get("code");
            string error = context.Request.QueryString.Get("error");

            string responseString = string.IsNullOrEmpty(error) ? "<html><head><Title>CalendarDC</title><meta http-equiv='refresh' content='1;url=https://calendar-app.example/app/gc_success.php'></head><body>You have added Google Calendar account into CalendarDC</body></html>"
                : "<html><head><title>CalendarDC</title></head><body>Google Calendar account was not added into CalendarDC</body></html>";
            var buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            await responseOutput.WriteAsync(buffer, 0, buffer.Length);
            responseOutput.Close();
            listener.Stop();
            // An error parameter takes priority over a code. When neither is present, the returned
            // response carries a null code.
            if (!string.IsNullOrEmpty(error)) {
                return new AuthorizationCodeResponseUrl() {
                    Error = error
                };
            }
            else {
                return new AuthorizationCodeResponseUrl() {
                    Code = code
                };
            }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port. The port is read back and the
    /// listener is released at once, before HttpListener binds it.
    /// </summary>
    private static int GetRandomUnusedPort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally {
            listener.Stop();
        }
    }
}
