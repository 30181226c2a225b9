/*
 * Holds a list of actuator id pairs and converts it to and from a length-prefixed byte layout.
 * ToByteArray writes a 4-byte pair count, then for each pair a 4-byte length followed by that
 * pair's bytes. FromByteArray reads the same layout back, rejecting counts or lengths that don't
 * fit the buffer and any trailing bytes. For well-formed input the two are inverses.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MassWare
{
	class SyncReply
	{
		/// <summary>
		/// One pair is always exactly two bytes: the first holds m_idProActuator and the second
		/// m_idSyncActuator.
		/// </summary>
		public struct ReplyPair
		{
			public byte m_idProActuator;
			public byte m_idSyncActuator;


			public byte[] ToByteArray()
			{
				byte[] dt = new byte[2];
				dt[0] = m_idProActuator;
				dt[1] = m_idSyncActuator;

				return dt;
			}

			/// <summary>
			/// The array needs at least two bytes; any extra bytes are ignored.
			/// </summary>
			public void FromByteArray(byte[] dt)
			{
				m_idProActuator = dt[0];
				m_idSyncActuator = dt[1];
			}
		}

		List<ReplyPair> mReplyPacket;

		public SyncReply()
		{
			mReplyPacket = new List<ReplyPair>();
		}

		public void Add(byte id, byte sid)
		{
			ReplyPair pair;
			pair.m_idProActuator = id;
			pair.m_idSyncActuator = sid;

			mReplyPacket.Add(pair);
		}

		public List<ReplyPair> mPacket
		{
			get {return mReplyPacket;}
		}

		public byte[] Serialize()
		{
			return null;
		}

		public static SyncReply DeSerialize(byte[] dt)
		{
			return null;
		}

		public byte[] ToByteArray()
		{
			// The whole packet is built in this buffer and then trimmed to the bytes actually
			// written.
			byte[] data = new byte[MassWare.MAXIMUMARRAYSIZE];    //缓存区，足够大点!!!
			int start = 0;

			//数据包个数
			int count = mReplyPacket.Count;
			// BitConverter uses the machine's byte order. On a little-endian host, the single pair
			// (3,7) becomes 1,0,0,0, 2,0,0,0, 3,7, which is 10 bytes.
			byte[] t = BitConverter.GetBytes(count);
			t.CopyTo(data, start);
			start += t.Length;

			int tt;
			for (int i = 0; i < count; ++i)
			{
				t = mReplyPacket[i].ToByteArray();

				tt = t.Length;
				byte[] tmp = BitConverter.GetBytes(tt);
				tmp.CopyTo(data, start);
				start += tmp.Length;

				t.CopyTo(data, start);
				start += t.Length;
			}

			byte[] pkt = new byte[start];
			Array.Copy(data, pkt, start);

			return pkt;
		}

		public static SyncReply FromByteArray(byte[] dt)
		{
			SyncReply reply = new SyncReply();

			int len = 4;            //4个字节，相当于int
			int start = 0;
			byte[] array = new byte[len];
			Array.Copy(dt, start, array, 0, len);
			start += len;

			int count = BitConverter.ToInt32(array, 0);
			// Every entry needs at least a 4-byte length prefix, so count is capped by the
			// remaining bytes divided by 4. For a 10-byte buffer, (10-4)/4 = 1.
			if (count < 0 || count > (dt.Length - start) / len)
			{
				throw new Exception("sync request packet error");
			}

			for (int i = 0; i<count; ++i)
			{
				ReplyPair element = new ReplyPair();

				if (dt.Length - start < len)
				{
					throw new Exception("sync request packet error");
				}

				Array.Copy(dt, start, array, 0, len);
				start += len;
				int size = BitConverter.ToInt32(array, 0);

				if (size < 0 || size > dt.Length - start)
				{
					throw new Exception("sync request packet error");
				}

				byte[] array2 = new byte[size];
				Array.Copy(dt, start, array2, 0, size);
				start += size;

				element.FromByteArray(array2);

				reply.mPacket.Add(element);
			}

			// Leftover bytes after the last entry make the whole packet invalid.
			if (start != dt.Length)
			{
				throw new Exception("sync request packet error");
			}

			return reply;
		}


	}
}
