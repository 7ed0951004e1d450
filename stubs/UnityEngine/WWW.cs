// Stand-in for the Unity engine API (UnityEngine): WWW (HTTP GET in the background) and Security.PrefetchSocketPolicy.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW
	{
		static readonly HttpClient client = new HttpClient();

		readonly string url;
		volatile bool done;
		byte[] body;
		string failure;

		// Starts the GET at once; a coroutine that yields this object waits until isDone.
		public WWW(string url)
		{
			this.url = url;
			Task.Run(Fetch);
		}

		async Task Fetch()
		{
			try {
				using (HttpResponseMessage response = await client.GetAsync(url)) {
					body = await response.Content.ReadAsByteArrayAsync();
					if (!response.IsSuccessStatusCode)
						failure = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			} catch (Exception e) {
				failure = e.Message;
			}
			done = true;
		}

		public bool isDone {
			get { return done; }
		}

		// Null on success; the message on failure or a non-2xx status.
		public string error {
			get { return done ? failure : null; }
		}

		public byte[] bytes {
			get { return done && body != null ? body : new byte[0]; }
		}

		public string text {
			get { return Encoding.UTF8.GetString(bytes); }
		}

		public string data {
			get { return text; }
		}
	}

	public static class Security
	{
		public static bool PrefetchSocketPolicy(string ip, int atPort)
		{
			return PrefetchSocketPolicy(ip, atPort, 3000);
		}

		// Asks ip:port for a socket policy file; true only when the answer is a cross-domain policy.
		public static bool PrefetchSocketPolicy(string ip, int atPort, int timeout)
		{
			try {
				Stopwatch watch = Stopwatch.StartNew();
				using (TcpClient tcp = new TcpClient()) {
					if (!tcp.ConnectAsync(ip, atPort).Wait(timeout))
						return false;
					NetworkStream stream = tcp.GetStream();
					byte[] request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
					stream.WriteTimeout = timeout;
					stream.Write(request, 0, request.Length);
					MemoryStream answer = new MemoryStream();
					byte[] buffer = new byte[1024];
					while (true) {
						int left = timeout - (int)watch.ElapsedMilliseconds;
						if (left <= 0)
							break;
						stream.ReadTimeout = left;
						int n;
						try {
							n = stream.Read(buffer, 0, buffer.Length);
						} catch (IOException) {
							break;
						}
						if (n <= 0)
							break;
						int zero = Array.IndexOf(buffer, (byte)0, 0, n);
						answer.Write(buffer, 0, zero >= 0 ? zero : n);
						if (zero >= 0)
							break;
					}
					return Encoding.UTF8.GetString(answer.ToArray()).Contains("cross-domain-policy");
				}
			} catch (Exception) {
				return false;
			}
		}
	}
}
