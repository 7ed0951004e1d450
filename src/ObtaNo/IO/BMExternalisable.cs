namespace ObtaNo.IO
{
	/// <summary>
	/// A type that writes itself to a BMStream and reads itself back in the same field order.
	/// </summary>
	public interface BMExternalisable
	{
		void WriteExternal(BMStream output);
		void ReadExternal(BMStream input);
	}
}
