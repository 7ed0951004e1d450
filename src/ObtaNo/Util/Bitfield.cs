/*
 * Holds a fixed number of boolean flags, all false when created.
 */
namespace ObtaNo.Util
{
	public class Bitfield
	{
		private bool[] bits;

		public Bitfield(int size)
		{
			bits = new bool[size];
		}
	}
}
