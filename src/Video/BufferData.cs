/*
 * Carries one byte buffer with its width, height, size, timestamp and description.
 */
using System;

namespace Software_Spot_Monitor.Video
{
	public struct BufferData
	{
		public int width;
		public int height;
		/// <summary>
		/// Struct copies share this array, since only its reference is copied.
		/// </summary>
		public byte[] buffer;
		public int bufferSize;
		public DateTime bufferTime;
		public string desc;
	}
}
