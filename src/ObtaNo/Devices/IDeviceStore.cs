/*
 * Contracts for a store of devices, which DeviceStore implements, and for a factory that creates a
 * device of one kind from a name and an id.
 */
using System.Collections.Generic;
using ObtaNo.IO;

namespace ObtaNo.Devices
{
	public interface IDeviceStore
	{
		void AddDevice(BMDevice device);
		void RemoveDevice(BMDevice device);
		BMDevice GetDevice(string id);
		BMDevice GetDevice(DeviceType type, string id);
		BMDevice GetDeviceBySocket(BMSocket socket);
		bool ContainsDevice(string id);
		int Size();
		List<BMDevice> ToList();
		void Clear();
		void Dispose();
	}

	public interface IDeviceFactory
	{
		BMDevice NewDevice(string name, string id);
	}
}
