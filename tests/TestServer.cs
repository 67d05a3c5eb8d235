/*
 * Minimal HTTP server on a free loopback port that handles one connection at a time: a background
 * thread accepts a client, reads the request line and headers, answers with a file, 404 or 407,
 * and closes the connection. Stopping the listener in Dispose makes the blocking accept throw,
 * which ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Syletro.Sphere.Tests
{
	/// <summary>
	/// HTTP-сервер на 127.0.0.1, отдающий файлы из каталога; как прокси отвечает на абсолютные
	/// адреса сам и, если задан ProxyAuthorization, требует его (407) до правильного ответа;
	/// при WithoutLength ответ идёт без Content-Length, до закрытия соединения
	/// </summary>
	internal sealed class TestServer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port; Url reads it back after Start.
		/// </summary>
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly string _root;

		public TestServer(string root)
		{
			_root = root;
			_listener.Start();
			// A background thread does not keep the process alive if a server is left running.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string ProxyAuthorization { get; set; }

		public bool WithoutLength { get; set; }

		public string Url
		{
			get { return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public void Dispose()
		{
			_listener.Stop();
		}

		private void Serve()
		{
			try
			{
				while (true)
					using (TcpClient client = _listener.AcceptTcpClient())
						Answer(client.GetStream());
			}
			catch (SocketException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		private void Answer(NetworkStream stream)
		{
			var reader = new StreamReader(stream, Encoding.ASCII);
			// The second token of the request line: a path for direct requests, an absolute URL
			// when the client uses this server as a proxy.
			string target = reader.ReadLine().Split(' ')[1];
			string authorization = null;
			// Headers end at the first empty line, or at end of stream when ReadLine returns null.
			for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
				if (line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
					authorization = line.Substring(line.IndexOf(':') + 1).Trim();

			string path = Path.Combine(_root, Uri.UnescapeDataString(new Uri(new Uri(Url), target).AbsolutePath).TrimStart('/'));
			// Only absolute targets, that is proxy requests, are challenged.
			if (ProxyAuthorization != null && target.StartsWith("http:") && authorization != ProxyAuthorization)
				Write(stream, "407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"Test proxy\"\r\n", new byte[0]);
			else if (File.Exists(path))
				Write(stream, "200 OK", string.Empty, File.ReadAllBytes(path));
			else
				Write(stream, "404 Not Found", string.Empty, new byte[0]);
		}

		private void Write(NetworkStream stream, string status, string headers, byte[] body)
		{
			// Every reply closes the connection, since one request is served per connection;
			// without Content-Length the client reads the body until close.
			byte[] head = Encoding.ASCII.GetBytes(string.Format(
				"HTTP/1.1 {0}\r\n{1}{2}Connection: close\r\nProxy-Connection: close\r\n\r\n", status, headers, WithoutLength ? string.Empty : "Content-Length: " + body.Length + "\r\n"));
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}
	}
}
