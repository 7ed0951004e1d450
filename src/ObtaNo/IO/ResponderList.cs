using System.Collections.Generic;

namespace ObtaNo.IO
{	
	/// <summary>
	/// Hands out integer ids for responders. Each id can be fetched once. There is no locking, so
	/// callers on several threads must synchronise.
	/// </summary>
	public class ResponderList
	{
		#region Instance Variables

		private Dictionary<int, Responder> responders = new Dictionary<int,Responder>();
		private int id = 0;

		#endregion
	
		public ResponderList() {}

		/// <summary>
		/// Adds a Responder to the list and returns the Responder's corresponding ID
		/// </summary>
		/// <param name="responder">The Responder object</param>
		/// <returns>An id which when passed into the GetAtIndex() method will return the associated Responder.</returns>
		public int Add(Responder responder) 
		{
			int next = GetNextId();
			responders.Add(next, responder);

			return next;
		}

		/// <summary>
		/// Return a Responder object wrapping the underlying function invoked
		/// </summary>
		/// <param name="i">The id of the Responder to get</param>
		/// <returns>The Responder associated with the given id</returns>
		public Responder GetAtIndex(int i) 
		{
			Responder responder = null;
			
			if( responders.TryGetValue(i, out responder) )
			{
				// Removed on lookup, so asking for the same id again returns null. An unknown id
				// also returns null.
				responders.Remove(i);
			}
			return responder;
		}

		/// <summary>
		/// Returns the next available id
		/// </summary>
		private int GetNextId() 
		{
			// Starts at 0. After int.MaxValue it wraps to negative, and Add throws if a wrapped id
			// is still held.
			return id++;
		}
	}
}
