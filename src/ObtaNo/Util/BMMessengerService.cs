using System.Collections.Generic;
using UnityEngine;
using ObtaNo.IO;

namespace ObtaNo.Util
{
	/// <summary>
	/// Queues the internal messages raised on any thread and raises them again through
	/// InternalMessage from Update, on the main thread.
	/// </summary>
	public class BMMessengerService : MonoBehaviour
	{
		private static BMMessengerService instance;
		private static object instanceLock = new object();

		public event BMInternalMessageEvent InternalMessage;

		private Queue<object[]> messages = new Queue<object[]>();

		public static BMMessengerService getInstance()
		{
			lock (instanceLock) {
				if (instance == null) {
					GameObject go = new GameObject("BMMessengerService");
					DontDestroyOnLoad(go);
					instance = go.AddComponent<BMMessengerService>();
					NetChannel.ums = instance;
				}
				return instance;
			}
		}

		public void AddMessenger(BMInternalMessenger messenger)
		{
			messenger.BMInternalMessage += QueueMessage;
		}

		private void QueueMessage(BMInternalMessenger sender, string messageId, params object[] parameters)
		{
			lock (messages) {
				messages.Enqueue(new object[] { sender, messageId, parameters });
			}
		}

		/// <summary>
		/// Messages queued while these are raised wait for the next Update.
		/// </summary>
		protected void Update()
		{
			object[][] due;
			lock (messages) {
				due = messages.ToArray();
				messages.Clear();
			}
			foreach (object[] message in due) {
				if (InternalMessage != null) {
					InternalMessage((BMInternalMessenger)message[0], (string)message[1], (object[])message[2]);
				}
			}
		}
	}
}
