using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Syletro.Sphere
{
	/// <summary>
	/// Загрузчик файла с возможностью отображения прогресса
	/// </summary>
	public class FileDownloader
	{
		#region Constants

		/// <summary>
		/// Размер блока за одну попытку загрузки
		/// </summary>
		private const int AttemptBlockSize = 4096;

		#endregion

		#region Fields

		/// <summary>
		/// Имя задачи
		/// </summary>
		private readonly string _name;

		/// <summary>
		/// Урл файла
		/// </summary>
		private readonly string _url;

		private DownloadForm _form;
		/// <summary>
		/// Результат выполнения операции
		/// </summary>
		private byte[] _result;

		#endregion

		#region Constructor

		public FileDownloader(string url, string name)
		{
			_url = url;
			_name = name;
		}

		#endregion

		#region Методы
		/// <summary>
		/// Downloads without UI. Any failure, including a declined proxy login, is logged and
		/// turned into null.
		/// </summary>
		public byte[] Download()
		{
			try
			{
				return HttpHelper.DownloadData(_url);
			}
			catch (Exception exception)
			{
				Log.Warning(@"Файл {0} не загружен - {1}", _url, exception);
				return null;
			}
		}

		/// <summary>
		/// Downloads with a progress window. Application.Run blocks until the reader thread closes
		/// the form, so this must be called on a thread that may run a message loop.
		/// </summary>
		public byte[] DownloadUI()
		{
			try
			{
				WebRequest req = WebRequest.Create(_url);
				WebResponse resp = req.GetResponse();

				// The reader starts only after the form is shown, so its Invoke calls have a
				// window handle to marshal to.
				var thread = new Thread(() => ReadResponse(resp)) { IsBackground = true };

				_form = new DownloadForm();
				_form.SetName(string.Format(@"Загрузка модуля: {0}", _name));
				_form.Shown += (s, e) => thread.Start();

				Application.EnableVisualStyles();
				Application.Run(_form);

				thread.Join();
				return _result;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Извлечение данных из потока
		/// </summary>
		/// <param name="response">Поток данных</param>
		private void ReadResponse(WebResponse response)
		{
			try
			{
				var updateDelegate = new UpdateProgressDelegate(_form.SetProgress);
				using (var s = response.GetResponseStream())
				{
					if (s == null)
						return;

					var memoryStream = new MemoryStream();

					var bytes = new byte[AttemptBlockSize];
					var read = 0;
					var fullSize = response.ContentLength;
					int readSize;

					while ((readSize = s.Read(bytes, 0, bytes.Length)) > 0)
					{
						memoryStream.Write(bytes, 0, readSize);
						read += readSize;

						// Without Content-Length (-1) the share is unknown, and the bar waits for the end.
						if (_form != null && fullSize > 0)
							_form.Invoke(updateDelegate, (int)((read * 1000L) / fullSize));
					}

					if (_form != null)
					{
						_form.Invoke(updateDelegate, 1000);

						// Keeps the full bar visible briefly before the form is closed.
						Thread.Sleep(250); //	вывод 100% сообщения
					}

					_result = memoryStream.ToArray();
				}
			}
			catch
			{
				_result = null;
			}
			finally
			{
				// The form is always closed, even on error, otherwise Application.Run in
				// DownloadUI would never return; if the user has closed it already, Invoke throws.
				try
				{
					if (_form != null)
						_form.Invoke(new CloseFormDelegate(_form.Close));
				}
				catch (InvalidOperationException)
				{
				}

				response.Close();
			}
		}

		#endregion

		private delegate void CloseFormDelegate();

		private delegate void UpdateProgressDelegate(int value);
	}
}
