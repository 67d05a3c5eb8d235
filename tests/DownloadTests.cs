/*
 * Exercises catalog parsing and FileDownloader against a local TestServer that serves a temporary
 * directory. Each test instance gets a fresh directory holding a 20000-byte file and a server over
 * it, and Dispose stops the server before deleting the directory. The proxy test replaces the
 * process-wide WebRequest.DefaultWebProxy, and the window tests search Application.OpenForms, so
 * the assembly attribute makes tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Security.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syletro.Sphere.Tests
{
	public class DownloadTests : IDisposable
	{
		private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// The byte cast wraps each index modulo 256, so index 256 holds 0, and a truncated or
		/// reordered download fails the equality check.
		/// </summary>
		private readonly byte[] _content = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
		private readonly TestServer _server;

		public DownloadTests()
		{
			Directory.CreateDirectory(_root);
			File.WriteAllBytes(Path.Combine(_root, "file.bin"), _content);
			_server = new TestServer(_root);
		}

		public void Dispose()
		{
			_server.Dispose();
			Directory.Delete(_root, true);
		}

		[Fact]
		public void LoadReadsEveryAttributeOfTheCatalog()
		{
			const string xml = @"<library version=""3"">
				<module name=""A"" version=""1.0"" typeName=""A.Type"" assemblyName=""A, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0011"" thumbprint=""AB"" />
				<module name=""B"" version=""2.0"" typeName=""B.Type"" assemblyName=""B"" thumbprint=""CD"" />
			</library>";

			ModuleLibrary library = ModuleLibrary.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

			Assert.Equal("3", library.Version);
			Assert.Equal(new[] { "A|1.0|A.Type|A, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0011|AB", "B|2.0|B.Type|B|CD" },
				library.Modules.Select(m => string.Join("|", m.Name, m.Version, m.TypeName, m.AssemblyName, m.Thumbprint)));
		}

		[Fact]
		public void DownloadReturnsTheServedBytesOrNull()
		{
			Assert.Equal(_content, new FileDownloader(_server.Url + "/file.bin", "file").Download());
			// A 404 from the server makes Download return null rather than throw.
			Assert.Null(new FileDownloader(_server.Url + "/missing.bin", "missing").Download());
		}

		[Fact]
		public void DownloadUIReturnsTheServedBytesWithItsWindowUp()
		{
			// Polls on a pool thread while DownloadUI blocks this one; the result is null if no
			// visible DownloadForm appeared within WaitFor's time limit.
			Task<DownloadForm> shown = Task.Run(() => WaitFor<DownloadForm>());

			Assert.Equal(_content, new FileDownloader(_server.Url + "/file.bin", "file").DownloadUI());
			Assert.NotNull(shown.Result);

			// The second pass sends no Content-Length, so the body ends only when the connection
			// closes and the download must finish without a known total.
			_server.WithoutLength = true;
			Assert.Equal(_content, new FileDownloader(_server.Url + "/file.bin", "file").DownloadUI());
		}

		[Fact]
		public void ProxyAuthenticationAsksAtMostThreeTimesAndCancelGivesNull()
		{
			IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
			// Sends every request through the test server acting as a proxy, so the host in the
			// URL below is never contacted.
			WebRequest.DefaultWebProxy = new WebProxy(_server.Url);
			// Until a request carries exactly this Basic value, the server answers 407.
			_server.ProxyAuthorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
			var downloader = new FileDownloader("http://repository.example/file.bin", "file");
			try
			{
				// With no answers the first prompt is cancelled: one showing and a null result.
				Task<int> showings = Answer();
				Assert.Null(downloader.Download());
				Assert.Equal(1, showings.Result);

				// Three wrong pairs: the downloader is expected to stop after three prompts and
				// return null.
				showings = Answer("user", "wrong", "user", "wrong", "user", "wrong");
				Assert.Null(downloader.Download());
				Assert.Equal(3, showings.Result);

				// A wrong pair, then the right one: two showings and the full content.
				showings = Answer("user", "wrong", "user", "secret");
				Assert.Equal(_content, downloader.Download());
				Assert.Equal(2, showings.Result);
			}
			finally
			{
				// Restored in finally because the default proxy is shared by the whole process.
				WebRequest.DefaultWebProxy = defaultProxy;
			}
		}

		/// <summary>
		/// Отвечает на показы окна запроса учётных данных парами имя-пароль, после них - Отмена;
		/// возвращает число показов
		/// </summary>
		private static Task<int> Answer(params string[] answers)
		{
			// Runs on a pool thread while the download blocks the test thread; every dialog access
			// is marshalled with Invoke onto the dialog's own thread.
			return Task.Run(() =>
			{
				var shown = new AutoResetEvent(false);
				var disposed = new ManualResetEvent(false);
				// The loop keeps using this one dialog: a retry is counted when it becomes visible
				// again, and the loop ends when it is disposed.
				UserCredentialsDialog dialog = WaitFor<UserCredentialsDialog>();
				bool hidden = false;
				dialog.Invoke((Action)(() =>
				{
					// Mono может сообщить о показе дважды: новым показом считается только показ после скрытия
					dialog.VisibleChanged += (s, e) =>
					{
						// hidden starts false, so the showing already under way when the handler
						// is attached does not signal.
						if (dialog.Visible && hidden)
							shown.Set();
						hidden = !dialog.Visible;
					};
					dialog.Disposed += (s, e) => disposed.Set();
				}));
				int showings = 0;
				do
				{
					// Each prompt takes the next pair, so the third prompt uses answers[4] and
					// answers[5]; past the end of the array it gets Cancel.
					int answer = showings++ * 2;
					dialog.Invoke((Action)(() =>
					{
						if (answer >= answers.Length)
						{
							((Button)dialog.CancelButton).PerformClick();
							return;
						}
						// The two text boxes come in the order the dialog's constructor added
						// them: user name first, then password.
						TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
						boxes[0].Text = answers[answer];
						boxes[1].Text = answers[answer + 1];
						((Button)dialog.AcceptButton).PerformClick();
					}));
				}
				while (WaitHandle.WaitAny(new WaitHandle[] { shown, disposed }) == 0);
				// Reached when disposal is signalled (WaitAny returns 1); each pass of the loop
				// counted one showing.
				return showings;
			});
		}

		private static T WaitFor<T>() where T : Form
		{
			// 500 tries 20 ms apart, about 10 seconds, before giving up with null.
			for (int i = 0; i < 500; i++)
			{
				// A created handle is required because callers Invoke on the returned form.
				T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated);
				if (form != null)
					return form;
				Thread.Sleep(20);
			}
			return null;
		}
	}
}
