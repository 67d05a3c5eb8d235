using System;
using System.Net;
using System.Text.RegularExpressions;
using Security.Windows.Forms;

namespace Syletro.Sphere
{
	/// <summary>
	/// Загрузчик файлов из Интернет
	/// </summary>
	internal static class HttpHelper
	{
		/// <summary>
		/// Последние использованные учётные данные для прокси
		/// </summary>
		private static ICredentials lastCredentials = CredentialCache.DefaultCredentials;

		/// <summary>
		/// Загрузка файла из заданного расположения
		/// </summary>
		/// <param name="url">Ссылка на файл</param>
		/// <returns>Содержимое файла</returns>
		internal static byte[] DownloadData(string url)
		{
			using (WebClient client = new WebClient())
			{
                try
                {
                    // Reuses the credentials from the last successful prompt so the user is asked
                    // only once per process.
                    client.Proxy.Credentials = lastCredentials;
                    return client.DownloadData(url);
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        //	Получение realm из HTTP-ответа
                        string authHeader = response.Headers[HttpResponseHeader.ProxyAuthenticate];
                        Log.Info(@"Proxy-Authenticate: {0}", authHeader);

                        // Takes the realm from the quoted value for the dialog caption; if there
                        // is no match an empty realm is used.
                        Match m = Regex.Match(authHeader, @"[R|r]ealm=""(.*)""");
                        string realm = m.Success ? m.Groups[1].Value : string.Empty;

                        // The same client is reused so the new proxy credentials apply to it.
                        return DownloadWithAuthProxy(client, url, realm);
                    }

                    throw;
                }
			}
		}

		/// <summary>
		/// Загрузка файла через прокси, требующий проверку подлинности
		/// </summary>
		/// <param name="client">Клиент</param>
		/// <param name="url">Ссылка на файл</param>
		/// <param name="realm">Область, требующая авторизации</param>
		/// <returns>Массив байтов с содержимым файла</returns>
		internal static byte[] DownloadWithAuthProxy(WebClient client, string url, string realm)
		{
			// Only a repeated 407 uses up an attempt; Cancel throws at once, and after three
			// failed logins the final exception is thrown.
			const int maxAttempts = 3;
			using (UserCredentialsDialog dialog = new UserCredentialsDialog(
				realm, "Введите пароль", "Для авторизации на прокси-сервере модулю шифрования требуется пароль", null))
			{
				for (int attempt = 0; attempt < maxAttempts; attempt++)
				{
					if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						//	Пробуем загрузить с учётными данными, введёнными пользователем
						NetworkCredential credential = new NetworkCredential(dialog.User, dialog.PasswordToString(), dialog.Domain);
						// Stored before the request succeeds, so even rejected credentials become
						// the default for later downloads.
						lastCredentials = credential;
						client.Proxy.Credentials = lastCredentials;
						try
						{
							Log.Info(@"Попытка загрузки с параметрами прокси: realm='{0}', user='{1}', domain='{2}'",
								realm,
								credential.UserName,
								credential.Domain);

							return client.DownloadData(url);
						}
						catch (WebException e)
						{
							HttpWebResponse response = e.Response as HttpWebResponse;
							if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
							{
								continue;
							}
							throw;
						}
					}
					throw new Exception("Пользователь отказался авторизовываться.");
				}
			}
			throw new Exception("Исчерпано количество попыток подключения к серверу.");
		}
	}
}
