/*
 * One touch on a phone's screen and its wire form: the id, the phase as an int, then x and y
 * written as doubles and read back as floats. ITouchManager receives each array of touches that
 * arrives on the touch channel.
 */
using ObtaNo.IO;
using ObtaNo.Util;

namespace ObtaNo.Devices
{
	public enum TouchPhase { Began, Moved, Stationary, Ended, Cancelled }

	/// <summary>
	/// One finger on the phone's screen: written as id, phase, then the position as doubles.
	/// </summary>
	public class TouchState : BMExternalisable
	{
		public int touchID;
		public TouchPhase phase;
		public Point position = Point.ZERO;

		public TouchState()
		{
		}

		public TouchState(int touchID, TouchPhase phase, Point position)
		{
			this.touchID = touchID;
			this.phase = phase;
			this.position = position;
		}

		public void setPhase(TouchPhase phase)
		{
			this.phase = phase;
		}

		public void WriteExternal(BMStream output)
		{
			output.WriteInt(touchID);
			output.WriteInt((int)phase);
			output.WriteDouble(position.x);
			output.WriteDouble(position.y);
		}

		public void ReadExternal(BMStream input)
		{
			touchID = input.ReadInt();
			phase = (TouchPhase)input.ReadInt();
			// C# evaluates arguments left to right, so x is read before y, matching the write
			// order; each double is narrowed to float.
			position = new Point((float)input.ReadDouble(), (float)input.ReadDouble());
		}
	}

	public interface ITouchManager
	{
		void SetTouches(TouchState[] touches);
		TouchState[] touches { get; }
		void reset();
	}

	public delegate void AccelerationReceivedEventHandler(object sender, AccelerationChangedEventArgs e);
}
