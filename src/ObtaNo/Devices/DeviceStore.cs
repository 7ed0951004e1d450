using System.Collections.Generic;
using ObtaNo.IO;

namespace ObtaNo.Devices
{
	/// <summary>
	/// The devices known to the game, one per id, shared by every part of the SDK.
	/// </summary>
	public class DeviceStore : IDeviceStore
	{
		private static DeviceStore instance = new DeviceStore();
		private List<BMDevice> devices = new List<BMDevice>();

		public static DeviceStore GetInstance()
		{
			return instance;
		}

		/// <summary>
		/// A device with the id of a stored one takes its place.
		/// </summary>
		public void AddDevice(BMDevice device)
		{
			lock (devices) {
				devices.RemoveAll(d => d.GetDeviceId() == device.GetDeviceId());
				devices.Add(device);
			}
		}

		public void RemoveDevice(BMDevice device)
		{
			lock (devices) {
				devices.RemoveAll(d => d.GetDeviceId() == device.GetDeviceId());
			}
		}

		public BMDevice GetDevice(string id)
		{
			lock (devices) {
				return devices.Find(d => d.GetDeviceId() == id);
			}
		}

		public BMDevice GetDevice(DeviceType type, string id)
		{
			lock (devices) {
				return devices.Find(d => d.GetDeviceType() == type && d.GetDeviceId() == id);
			}
		}

		public BMDevice GetDeviceBySocket(BMSocket socket)
		{
			lock (devices) {
				return devices.Find(d => d.GetSocket() == socket);
			}
		}

		public bool ContainsDevice(string id)
		{
			return GetDevice(id) != null;
		}

		public int Size()
		{
			lock (devices) {
				return devices.Count;
			}
		}

		public List<BMDevice> ToList()
		{
			lock (devices) {
				return new List<BMDevice>(devices);
			}
		}

		public void Clear()
		{
			lock (devices) {
				devices.Clear();
			}
		}

		public void Dispose()
		{
			Clear();
		}
	}
}
