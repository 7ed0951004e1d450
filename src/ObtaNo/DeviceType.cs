/*
 * Kinds of device; the web registry sends them as numbers, with iPhone as 0.
 */
namespace ObtaNo
{
	public enum DeviceType { iPhone, Android, Unity, Palm, Native, Server }
}
