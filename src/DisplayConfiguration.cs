/*
 * Plain value type grouping a display index with a seqPanes list and flag.
 */
using System.Collections;

namespace Software_Spot_Monitor
{
	public struct DisplayConfiguration
	{
		public int index;
		/// <summary>
		/// Copying the struct copies only this reference, so copies share one list.
		/// </summary>
		public ArrayList seqPanes;
		public bool seqEnabled;
	}
}
