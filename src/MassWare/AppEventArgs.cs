/*
 * Wraps a byte array as event data, exposed read-only through mData.
 */
using System;

namespace MassWare
{
	
	public class AppEventArgs : EventArgs
	{
		private byte[] data;
		public AppEventArgs(byte[] dt)
		{
			data = dt;
		}
		
		public byte[] mData
		{
			get { return data; }
		}
	}
	
}
