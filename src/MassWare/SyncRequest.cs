/*
 * Builds and parses sync request packets: a list of entries, each with a one-byte actuator id, a
 * one-byte sync type and a list of component descriptors. ToByteArray writes a 4-byte entry count
 * followed by each entry as a length-prefixed blob. An entry blob is the id byte, the type byte, a
 * 4-byte component count and length-prefixed MassletReflectObject blobs. FromByteArray reverses
 * both levels, checking lengths against the remaining bytes and throwing when the bytes consumed
 * differ from the input length.
 */
using System;
using System.Collections.Generic;

namespace MassWare
{
	
	class SyncRequest
	{
		public struct RequestPair
		{
			public byte m_idProActuator;						   
			public List<MassWare.MassletReflectObject> m_CompntList; 
			public byte m_type;
			
			public byte[] ToByteArray()
			{
				// Staged in a MAXIMUMARRAYSIZE buffer; a larger entry makes CopyTo throw.
				byte[] bPacket = new byte[MassWare.MAXIMUMARRAYSIZE];
				// Fixed two-byte header: actuator id at 0 and type at 1, so the count starts at
				// offset 2.
				bPacket[0] = m_idProActuator;
				bPacket[1] = m_type;
				int nPos = 2;
					
				int nSize;
				byte[] lenBytes; 
				byte[] b;	
				int nCount = m_CompntList.Count;
				b = BitConverter.GetBytes(nCount);
				b.CopyTo(bPacket, nPos);
				nPos += b.Length;
				
				for (int i = 0; i < nCount; i++)
				{
				 	// Each component blob is preceded by its 4-byte length so the reader can slice
				 	// it out before parsing it.
				 	b = m_CompntList[i].ToByteArray();
                    // add name length 
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(bPacket, nPos);
                    nPos += lenBytes.Length;
              
                    b.CopyTo(bPacket, nPos);
                    nPos += b.Length;
				}
				
				
				byte[] bRet = new byte[nPos];
                Array.Copy(bPacket, bRet, nPos);
				return bRet;
						
			}
			
			public void FromByteArray(byte[] dt)
			{
				int nLenSize = sizeof(int);
				// The header bytes are read before any check; input shorter than two bytes throws
				// IndexOutOfRangeException.
				m_idProActuator = dt[0];
				m_type = dt[1];
				int nPos = 2;
				byte []tmp;
                               
				int nSize;
				byte[] lenBytes = new byte[nLenSize];
				Array.Copy(dt, nPos, lenBytes, 0, nLenSize);
				nPos += nLenSize;
				int nCount = BitConverter.ToInt32(lenBytes, 0);
				// Each component needs at least its 4-byte prefix, so the count is bounded by
				// remaining/4.
				CheckLength(dt, nPos, nCount, nLenSize);
				m_CompntList = new List<MassWare.MassletReflectObject>(nCount);
				
				for (int i = 0; i < nCount; i++)
				{
				    MassWare.MassletReflectObject mlro = new MassWare.MassletReflectObject();
				    Array.Copy(dt, nPos, lenBytes, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(lenBytes, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    
					mlro.FromByteArray(tmp);             
                    m_CompntList.Add(mlro);
				}
				
				// error check
				if (nPos != dt.Length) 
					throw new Exception("sync request packet error");
				
			}
			
		}
			
		List<RequestPair> mRequestPacket;
		
		public SyncRequest()
		{
			mRequestPacket = new List<RequestPair>();
		}
		
		private static void CheckLength(byte[] dt, int nPos, int nLen, int nUnit)
		{
			if (nLen < 0 || nLen > (dt.Length - nPos) / nUnit)
				throw new Exception("sync request packet error");
		}

		
		public void Add(byte id, List<MassWare.MassletReflectObject> list)
		{
			
		}
		
		
		public void Add(byte id, Actuator act)
		{
			// Uses the actuator's component list and sync type.
			Add(id, act.mActuator, act.mSyncType);
		}

		public void Add(byte id, List<MassWare.MassletReflectObject> list, Actuator.SYNCTYPE type)
		{
			RequestPair rp;
			rp.m_idProActuator = id;
			// The list is stored by reference, so later changes to it appear in the next
			// ToByteArray.
			rp.m_CompntList = list;
			// The byte cast keeps only the low 8 bits of the sync type value.
			rp.m_type = (byte)type;
		    
			mRequestPacket.Add(rp);
		}
		
		public List<RequestPair> mPacket
		{
			get { return mRequestPacket; }
		}
		
		/// <summary>
		/// Same staging and trimming as RequestPair.ToByteArray, here wrapped around entry blobs.
		/// </summary>
		public byte[] ToByteArray()
		{
			byte[] bPacket = new byte[MassWare.MAXIMUMARRAYSIZE];
			int nPos = 0;
			
			int nSize;
			byte[] lenBytes; 
			byte[] b;	
			int nCount = mRequestPacket.Count;
			b = BitConverter.GetBytes(nCount);
			b.CopyTo(bPacket, nPos);
			nPos += b.Length;
			
			
			for (int i = 0; i < nCount; i++)
			{
			 	b = mRequestPacket[i].ToByteArray();
                // add array length 
                nSize = b.Length;
                lenBytes = BitConverter.GetBytes(nSize);
                lenBytes.CopyTo(bPacket, nPos);
                nPos += lenBytes.Length;
          
                b.CopyTo(bPacket, nPos);
                nPos += b.Length;
			}
			
			
			byte[] bRet = new byte[nPos];
            Array.Copy(bPacket, bRet, nPos);
			return bRet;
			
		}
		
		
		
		
		public static SyncRequest FromByteArray(byte[] dt)
		{
			SyncRequest res = new SyncRequest();
			int nLenSize = sizeof(int);
			int nPos = 0;
                               
			int nSize;
           
			byte[] lenBytes = new byte[nLenSize];
			Array.Copy(dt, nPos, lenBytes, 0, nLenSize);
			nPos += nLenSize;
			int nCount = BitConverter.ToInt32(lenBytes, 0);
			// Each entry needs at least its 4-byte length prefix, so e.g. 12 bytes after the count
			// allow at most 3 entries.
			CheckLength(dt, nPos, nCount, nLenSize);
			byte []tmp;
			for (int i = 0; i < nCount; i++)
			{
				RequestPair rp = new RequestPair();
				Array.Copy(dt, nPos, lenBytes, 0, nLenSize);
            	nPos += nLenSize;
	            nSize = BitConverter.ToInt32(lenBytes, 0);
	            CheckLength(dt, nPos, nSize, 1);
	            tmp = new byte[nSize];
	            Array.Copy(dt, nPos, tmp, 0, nSize);
	            nPos += nSize;
				// rp is filled in place, and a copy of the struct goes into the list.
				rp.FromByteArray(tmp);
				res.mPacket.Add(rp);
			}
			
			// error check
			if (nPos != dt.Length) 
				throw new Exception("sync request packet error");
			
			
			return res;
		}
		
		public byte[] Serialize()
		{
			return null;
		}
		
		public static SyncRequest DeSerialize(byte[] dt)
		{
			return null;
		}
		
		
		public void Dispose()
		{
			// Only empties the entry list; the component lists it referenced are left as they are.
			mRequestPacket.Clear();
		}
		
	}
}
