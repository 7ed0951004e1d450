/*
 * Maps a DeviceType to a factory that builds the matching BMDevice subclass from a name and an id.
 * GetFactory creates a new factory on every call. A type not listed in its switch yields null, so
 * callers must check the result before calling NewDevice.
 */
namespace ObtaNo.Devices {
	public abstract class DeviceFactory : IDeviceFactory {
		public abstract BMDevice NewDevice(string name, string id);
	
		public static IDeviceFactory GetFactory(DeviceType deviceType) {
			// Stays null for any DeviceType not handled below.
			IDeviceFactory factory = null;
			switch(deviceType) {
				case DeviceType.iPhone: factory = new iPhoneDeviceFactory(); break;
				case DeviceType.Android: factory = new AndroidDeviceFactory(); break;
				case DeviceType.Unity: factory = new UnityDeviceFactory(); break;
				case DeviceType.Palm: factory = new PalmDeviceFactory(); break;
				case DeviceType.Native: factory = new NativeDeviceFactory(); break;
			}
			return factory;
		}
	}
	
	public class NativeDeviceFactory : DeviceFactory {
		public override BMDevice NewDevice(string name, string id) {
			return new NativeDevice(name, id);
		}
	}
	
	public class PalmDeviceFactory : DeviceFactory {
		public override BMDevice NewDevice(string name, string id) {
			return new PalmDevice(name, id);
		}
	}

	public class UnityDeviceFactory : DeviceFactory {
		public override BMDevice NewDevice(string name, string id) {
			return new UnityDevice(name, id);
		}
	}

	public class iPhoneDeviceFactory : DeviceFactory {
		public override BMDevice NewDevice(string name, string id) {
			return new iPhone(name, id);
		}
	}
	
	public class AndroidDeviceFactory : DeviceFactory {
		public override BMDevice NewDevice(string name, string id) {
			return new Android(name, id);
		}
	}
}
