/*
 * Downloads a URL with WebClient through the system proxy and asks the user for proxy credentials
 * when the proxy answers 407. The first attempt uses lastCredentials, which starts as the process
 * default credentials. On a 407 reply, the realm from the Proxy-Authenticate header goes to
 * DownloadWithAuthProxy, which shows a credentials dialog up to three times. Credentials typed
 * there stay in the static field, so later downloads in the same process reuse them without
 * asking.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Sphere {
    internal static class HttpHelper {
        /// <summary>
        /// Shared by all calls and threads, and overwritten every time the user enters credentials,
        /// even ones the proxy then rejects.
        /// </summary>
        private static ICredentials lastCredentials = CredentialCache.DefaultCredentials;

        internal static byte[] DownloadData(string url) {
            using (var client = new WebClient()) {
                try {
                    client.Proxy.Credentials = lastCredentials;
                    return client.DownloadData(url);
                } catch (WebException we) {
                    if (we.Response is HttpWebResponse && ((HttpWebResponse) we.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                        var httpResponse = (HttpWebResponse) we.Response;
                        var proxyResponseHeader = httpResponse.Headers[HttpResponseHeader.ProxyAuthenticate];
                        Log.Info("Proxy-Authenticate: {0}", proxyResponseHeader);
                        // Takes the text between realm=" and the last quote in the header; for
                        // example, Basic realm="corp" gives corp. With no match, the dialog gets
                        // an empty realm.
                        var match = Regex.Match(proxyResponseHeader, "[R|r]ealm=\"(.*)\"");
                        var realm = match.Success ? match.Groups[1].Value : String.Empty;

                        return DownloadWithAuthProxy(client, url, realm);
                    }
                    // Any other web error, including one without an HTTP response, goes to the
                    // caller.
                    throw;
                }
            }
        }

        internal static byte[] DownloadWithAuthProxy(WebClient client, string url, string realm) {
            using (var credentialsDialog =
                new Security.Windows.Forms.UserCredentialsDialog(realm, "Введите пароль",
                                                                 "Для авторизации на прокси-сервере модулю шифрования требуется пароль", null)) {
                // Each pass that still gets 407 asks again, and after three rejected tries the
                // loop ends with the exception below. Cancelling the dialog throws at once, and
                // any other web error is rethrown.
                for (int i = 0; i < 3; i++) {
                    if (credentialsDialog.ShowDialog() != DialogResult.OK) {
                        throw new Exception("Пользователь отказался авторизовываться.");
                    }

                    var credential = new NetworkCredential(credentialsDialog.User,
                                                           credentialsDialog.PasswordToString(),
                                                           credentialsDialog.Domain);

                    lastCredentials = credential;
                    client.Proxy.Credentials = lastCredentials;
                    try {
                        Log.Info("Попытка загрузки с параметрами прокси: realm='{0}', user='{1}', domain='{2}'", realm, credential.UserName, credential.Domain);
                        return client.DownloadData(url);
                    } catch (WebException we) {
                        if (we.Response is HttpWebResponse && ((HttpWebResponse) we.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                            continue;
                        }
                        throw;
                    }
                }
            }

            throw new Exception("Исчерпано количество попыток подключения к серверу.");
        }
    }
}
