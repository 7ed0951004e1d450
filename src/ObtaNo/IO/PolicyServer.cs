/*
 * The constructor starts listening and a background accept loop that hands each client to the
 * thread pool. There, received text is gathered until the request appears or the client stops
 * sending, and the policy is written only when the request was found.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	/// <summary>
	/// Answers each &lt;policy-file-request/&gt; on TCP 843 with a socket policy that allows every
	/// domain and port, ended by a zero byte.
	/// </summary>
	public class PolicyServer
	{
		private static ILogger log = LoggerFactory.GetLogger("PolicyServer");
		public const string POLICY = "<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" /></cross-domain-policy>";
		private const string REQUEST = "<policy-file-request/>";

		private TcpListener listener;
		private volatile bool closing = false;

		public PolicyServer()
		{
			listener = new TcpListener(IPAddress.Any, 843);
			listener.Start();
			Thread thread = new Thread(Accept);
			thread.IsBackground = true;
			thread.Start();
		}

		private void Accept()
		{
			while (!closing) {
				try {
					TcpClient client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(Answer, client);
				} catch (SocketException) {
				} catch (ObjectDisposedException) {
				}
			}
		}

		private void Answer(object state)
		{
			using (TcpClient client = (TcpClient)state) {
				try {
					NetworkStream stream = client.GetStream();
					StringBuilder request = new StringBuilder();
					byte[] buffer = new byte[256];
					int read;
					// Each pass searches all text received so far, so a request split across reads
					// is still found; a read of 0 bytes, when the client closes, ends the loop
					// with no answer.
					while (!request.ToString().Contains(REQUEST) && (read = stream.Read(buffer, 0, buffer.Length)) > 0) {
						request.Append(Encoding.UTF8.GetString(buffer, 0, read));
					}
					if (request.ToString().Contains(REQUEST)) {
						byte[] policy = Encoding.UTF8.GetBytes(POLICY + "\0");
						stream.Write(policy, 0, policy.Length);
					}
				} catch (Exception e) {
					log.Error("Policy request failed: " + e.Message);
				}
			}
		}

		public void Dispose()
		{
			// This is set before Stop, so when Stop makes the blocked AcceptTcpClient throw, the
			// loop catches the exception, sees closing and ends.
			closing = true;
			listener.Stop();
		}
	}
}
