/*
 * Sends a username and password as a URL-encoded form POST to api/login under the update server
 * and maps the reply onto LoginResult. A non-success status becomes a failed result with a fixed
 * message; otherwise the JSON body is deserialized, filling ok, ticket and error by key name.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    // Posts the account credentials to the update server's login API, which
    // answers with a ticket or an error.
    internal sealed class AccountClient
    {
        private readonly Uri _loginUri;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public AccountClient(Uri updateServer)
        {
            _loginUri = new Uri(updateServer, "api/login");
        }

        public async Task<LoginResult> LoginAsync(string username, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "username", username },
                { "password", password }
            });
            using (var response = await _http.PostAsync(_loginUri, form))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    return new LoginResult { ok = false, error = "Login server is not reachable." };
                }
                return new JavaScriptSerializer().Deserialize<LoginResult>(body);
            }
        }
    }

    internal sealed class LoginResult
    {
        /// <summary>
        /// The lower-case names are what the deserializer matches against the JSON keys in the
        /// reply.
        /// </summary>
        public bool ok { get; set; }
        public string ticket { get; set; }
        public string error { get; set; }
    }
}
