/*
 * Top-level host that owns an XML parser and an Architecture and runs their lifecycle, plus the
 * binary form of component descriptors. Initialize hands the architecture to the parser, starts
 * the parser, then initializes the architecture. Start initializes on demand before starting the
 * app chain and then the mass tools, and Stop stops them in the reverse order. The nested structs
 * write each string or nested blob as a 4-byte BitConverter length followed by its bytes, and each
 * table as a 4-byte entry count followed by key/value pairs, with CheckLength bounding lengths
 * read back. A static event hands raw byte payloads to application handlers.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Net;
using System.Text;
using MassTools;

namespace MassWare
{

	public class MassWare
	{
   	
		
		/// <summary>
		/// Only name and the three tables are serialized; asb, type and obj are neither written nor
		/// restored.
		/// </summary>
		public struct MassletReflectObject
		{
			public string 	name; 
			public Assembly asb;
			public Type 	type; 
			public object 	obj;
			public Hashtable tbInput;
			public Hashtable tbOutput;
			public Hashtable tbparam;
			
			
			/// <summary>
			/// Layout: name, then the input, output and param tables, each as a count followed by
			/// key/value pairs. Input and output values must be Connector and param values
			/// ParamObject, or the cast throws; a null name or table throws too. All bytes are
			/// staged in a MAXIMUMARRAYSIZE buffer, so output above 65535 bytes makes CopyTo throw
			/// ArgumentException.
			/// </summary>
			public byte[] ToByteArray()
			{
				
				byte[] pBuffer = new byte[MAXIMUMARRAYSIZE];
				int nPos = 0;
				int nSize;
				byte[] lenBytes; 
				
				byte[] b = Encoding.ASCII.GetBytes(name);
                // add name length 
                nSize = b.Length;
                // BitConverter uses machine byte order: for name "ab" a little-endian host writes
                // 02 00 00 00 61 62, six bytes. Non-ASCII characters are encoded as '?'.
                lenBytes = BitConverter.GetBytes(nSize);
                lenBytes.CopyTo(pBuffer, nPos);
                nPos += lenBytes.Length;
				b.CopyTo(pBuffer, nPos);
                nPos += b.Length;
                
                int nCount = tbInput.Count;
                
                b = BitConverter.GetBytes(nCount);
                b.CopyTo(pBuffer, nPos);
                nPos += b.Length;
               
                // Hashtable enumeration order is unspecified, so entry order in the bytes can
                // vary; the reader rebuilds by key and does not depend on it.
                foreach (DictionaryEntry de in tbInput)
                {
                    b = Encoding.ASCII.GetBytes((string)de.Key);
                    // add name length 
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    b = ((Connector)de.Value).ToByteArray();
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    
                }
               
                nCount = tbOutput.Count; 
                b = BitConverter.GetBytes(nCount);
                b.CopyTo(pBuffer, nPos);
                nPos += b.Length;
                foreach (DictionaryEntry de in tbOutput)
                {
                    b = Encoding.ASCII.GetBytes((string)de.Key);
                    // add name length 
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    b = ((Connector)de.Value).ToByteArray();
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    
                }
                
                nCount = tbparam.Count; 
                b = BitConverter.GetBytes(nCount);
                b.CopyTo(pBuffer, nPos);
                nPos += b.Length;
                foreach (DictionaryEntry de in tbparam)
                {
                    b = Encoding.ASCII.GetBytes((string)de.Key);
                     // add name length 
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    b = ((ParamObject)de.Value).ToByteArray();
                    nSize = b.Length;
                    lenBytes = BitConverter.GetBytes(nSize);
                    lenBytes.CopyTo(pBuffer, nPos);
                    nPos += lenBytes.Length;
                    b.CopyTo(pBuffer, nPos);
                    nPos += b.Length;
                    
                    
                }
                byte[] bRet = new byte[nPos];
                Array.Copy(pBuffer, bRet, nPos);
				return bRet;
			}
			

			
			/// <summary>
			/// Reads the fields in ToByteArray's order and replaces name and all three tables; asb,
			/// type and obj are left untouched. Being a struct method, it fills the variable it is
			/// called on.
			/// </summary>
			public void FromByteArray(byte[] dt)
			{
				int nLenSize = sizeof(int); // = 4;
				int nPos = 0;
                byte[] len= new byte[nLenSize];
                // A length prefix is read with Array.Copy, which throws ArgumentException if fewer
                // than four bytes remain.
                Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				byte []tmp;
				int nSize;
             
				nSize = BitConverter.ToInt32(len, 0);
				// Unit 1 checks that nSize bytes remain; a negative size throws as well.
				CheckLength(dt, nPos, nSize, 1);
				tmp = new byte[nSize];
				Array.Copy(dt, nPos, tmp, 0, nSize);
				nPos += nSize;
				name = Encoding.ASCII.GetString(tmp, 0, nSize);
				
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				int nCount = BitConverter.ToInt32(len, 0);
				// Each entry holds at least two 4-byte prefixes, so a count above remaining/8
				// cannot fit: with 20 bytes left at most 2 entries pass. This also bounds the
				// Hashtable capacity before it is allocated.
				CheckLength(dt, nPos, nCount, 2 * nLenSize);
				tbInput = new Hashtable(nCount);
				
				for (int i = 0; i < nCount; i++)
				{
				    // key
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    
                    string key = Encoding.ASCII.GetString(tmp,0,nSize);
                    
                    // value 
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    Connector conn = new Connector();
                    // conn is filled in place, then boxed by Add, so the table holds its own copy.
                    conn.FromByteArray(tmp);
                    
                    // A duplicate key throws ArgumentException from Hashtable.Add.
                    tbInput.Add(key,conn);
				}
				
				
				
                Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nCount = BitConverter.ToInt32(len, 0);
				CheckLength(dt, nPos, nCount, 2 * nLenSize);
				tbOutput = new Hashtable(nCount);
				
				for (int i = 0; i < nCount; i++)
				{
				    // key
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    
                    string key = Encoding.ASCII.GetString(tmp,0,nSize);
                    
                    // value 
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    Connector conn = new Connector();
                    conn.FromByteArray(tmp);
                    
                    tbOutput.Add(key,conn);
				}
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nCount = BitConverter.ToInt32(len, 0);
				CheckLength(dt, nPos, nCount, 2 * nLenSize);
				// Param values are rebuilt as ParamObject, matching the cast in ToByteArray.
				tbparam = new Hashtable(nCount);
				
				for (int i = 0; i < nCount; i++)
				{
				    // key
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    
                    string key = Encoding.ASCII.GetString(tmp,0,nSize);
                    
                    // value 
				    Array.Copy(dt, nPos, len, 0, nLenSize);
                    nPos += nLenSize;
                    nSize = BitConverter.ToInt32(len, 0);
                    CheckLength(dt, nPos, nSize, 1);
                    tmp = new byte[nSize];
                    Array.Copy(dt, nPos, tmp, 0, nSize);
                    nPos += nSize;
                    ParamObject pt = new ParamObject();
                    pt.FromByteArray(tmp);
                    
                    tbparam.Add(key,pt);
				}
				
			}
			
		}
		
		/// <summary>
		/// Pair of strings type and value, written as two length-prefixed ASCII strings.
		/// </summary>
		public struct ParamObject
		{
			public string type;
			public string value;
			
			public byte[] ToByteArray()
			{
				byte[] b1;
				byte[] b2;
				int n1,n2;
				byte[] lent1, lent2;
				
				// A null string is written as length 0 with no bytes.
				if (type != null)
					b1 = Encoding.ASCII.GetBytes(type);
				else
					b1 = new byte[0];
				
				if (value != null)
					b2 = Encoding.ASCII.GetBytes(value);
				else
					b2 = new byte[0];
				
				n1 = b1.Length;
				n2 = b2.Length;
				
				lent1 = BitConverter.GetBytes(n1);
				lent2 = BitConverter.GetBytes(n2);
				
				// Example: type "int", value null gives 4 + 3 + 4 + 0 = 11 bytes, on a
				// little-endian host 03 00 00 00 69 6E 74 00 00 00 00.
				byte[] bRet = new byte[lent1.Length + n1 + lent2.Length + n2];
				
				lent1.CopyTo(bRet, 0);
				b1.CopyTo(bRet, lent1.Length);
				lent2.CopyTo(bRet, lent1.Length + b1.Length);	
				
				b2.CopyTo(bRet, lent1.Length + b1.Length + lent2.Length);
				
				return bRet;
				
				
			}
			
			public void FromByteArray(byte[] dt)
			{
				int nLenSize = sizeof(int);
				int nPos = 0;
				byte[] len = new byte[nLenSize];
				byte[] tmp;
				int nLen;
				
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nLen = BitConverter.ToInt32(len, 0);
				// A zero or negative length skips the field and leaves its prior value, so on a
				// fresh struct both null and "" come back as null.
				if (nLen > 0)
				{
					CheckLength(dt, nPos, nLen, 1);
					tmp = new byte[nLen];
					Array.Copy(dt, nPos, tmp, 0, nLen);
					nPos += nLen;
					type = Encoding.ASCII.GetString(tmp, 0, nLen);
				}
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nLen = BitConverter.ToInt32(len, 0);
				if (nLen > 0)
				{
					CheckLength(dt, nPos, nLen, 1);
					tmp = new byte[nLen];
					Array.Copy(dt, nPos, tmp, 0, nLen);
					nPos += nLen;
					value = Encoding.ASCII.GetString(tmp, 0, nLen);
				}
			}
		}
		
		/// <summary>
		/// Pair of strings interf and func, serialized exactly like ParamObject.
		/// </summary>
		public struct Connector
		{
			public string interf;
			public string func;
			
			public byte[] ToByteArray()
			{
				byte[] b1;
				byte[] b2;
				int n1,n2;
				byte[] lent1, lent2;
				
				if (interf != null)
					b1 = Encoding.ASCII.GetBytes(interf);
				else
					b1 = new byte[0];
				
				if (func != null)
					b2 = Encoding.ASCII.GetBytes(func);
				else
					b2 = new byte[0];
					
				n1 = b1.Length;
				n2 = b2.Length;
				
				lent1 = BitConverter.GetBytes(n1);
				lent2 = BitConverter.GetBytes(n2);
				
				byte[] bRet = new byte[lent1.Length + n1 + lent2.Length + n2];
				
				lent1.CopyTo(bRet, 0);
				b1.CopyTo(bRet, lent1.Length);
				lent2.CopyTo(bRet, lent1.Length + b1.Length);	
				
				b2.CopyTo(bRet, lent1.Length + b1.Length + lent2.Length);
				
				return bRet;
				
				
			}
			
			public void FromByteArray(byte[] dt)
			{
				int nLenSize = sizeof(int);
				int nPos = 0;
				byte[] len = new byte[nLenSize];
				byte[] tmp;
				int nLen;
				
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nLen = BitConverter.ToInt32(len, 0);
				// As in ParamObject, length 0 leaves interf unset, so an empty string reads back
				// as null on a fresh struct.
				if (nLen > 0)
				{
					CheckLength(dt, nPos, nLen, 1);
					tmp = new byte[nLen];
					Array.Copy(dt, nPos, tmp, 0, nLen);
					nPos += nLen;
					interf = Encoding.ASCII.GetString(tmp, 0, nLen);
				}
				
				Array.Copy(dt, nPos, len, 0, nLenSize);
				nPos += nLenSize;
				nLen = BitConverter.ToInt32(len, 0);
				if (nLen > 0)
				{
					CheckLength(dt, nPos, nLen, 1);
					tmp = new byte[nLen];
					Array.Copy(dt, nPos, tmp, 0, nLen);
					nPos += nLen;
					func = Encoding.ASCII.GetString(tmp, 0, nLen);
				}
				
			}
		
		}
		
		/// <summary>
		/// Plain holder with no byte form of its own here.
		/// </summary>
		public struct MassToolReflectObject
		{
			public string name;
			public Type type;
			public object obj;
			public string outfunc;			
		}
		
		/// <summary>
		/// Upper bound for every staging buffer used by the serializers in this file and in
		/// SyncRequest and SyncReply.
		/// </summary>
		public const int MAXIMUMARRAYSIZE = 65535;
		
		/// <summary>
		/// Throws unless nLen is non-negative and nLen items of nUnit bytes fit in what remains.
		/// Dividing the remainder, rather than multiplying nLen, cannot overflow; e.g. 30 bytes
		/// with nPos 10 and nUnit 8 allows nLen up to 2.
		/// </summary>
		private static void CheckLength(byte[] dt, int nPos, int nLen, int nUnit)
		{
			if (nLen < 0 || nLen > (dt.Length - nPos) / nUnit)
				throw new ArgumentException("length field exceeds the data");
		}
		
		public delegate void AppDataReadyEventHandler(object sender, AppEventArgs e);
		/// <summary>
		/// Static, so one handler list is shared by every MassWare instance.
		/// </summary>
		public static event AppDataReadyEventHandler AppDataReadyEvent;
		
		private XMLParser m_xmlParser;
		private Architecture m_arch;
		
		/// <summary>
		/// Guards that keep Initialize and Start from running twice and let Stop return early.
		/// </summary>
		private bool m_bInitialized;
		private bool m_bStarted;
		
		private string m_xmlFile;
		
		
		
		public MassWare()
		{
			// The parser is created here, but Start is only called on it from Initialize.
			m_xmlFile = "dc.xml";
			m_bInitialized = false;
            m_bStarted = false;
            m_xmlParser = new XMLParser(m_xmlFile);
			m_arch = new Architecture();
		}
		
		public MassWare(string xmlfile)
		{
		    m_xmlFile = xmlfile;
            m_bInitialized = false;
            m_bStarted = false;
            m_xmlParser = new XMLParser(m_xmlFile);
			m_arch = new Architecture();
		}
		
		public void SetXmlFile(string xmlfile)
		{
			m_xmlFile = xmlfile;
			// Keeps the stored file name and the parser in step.
			m_xmlParser.SetXmlFile(m_xmlFile);
		}
		
		public void SetAppParameter(string name, string func, object[] paramlist)
		{
			
			m_arch.SetAppParameter(name, func, paramlist);
		}

        
        public void AddArchSubscriber(Architecture.MassWareArchChangeEventHandler handler)
        {
            if (m_arch != null)
                m_arch.ArchChangeEvent += handler;
        }
        
       
        public bool IsStarted
        {
            get{ return m_bStarted; }
        }
        
        /// <summary>
        /// A second call returns true without restarting; a first call runs Initialize if needed,
        /// then starts the app chain before the mass tools. It returns true on every path that does
        /// not throw.
        /// </summary>
        public bool Start()
        {
            if (m_bStarted) return true;
            
            if (! m_bInitialized)
                Initialize();
           
            m_arch.StartAppChain();
		    m_arch.StartMassTools();
	
	        m_bStarted = true;
		    return true;
		}
		
		
		public bool Stop()
		{
		    if (! m_bStarted ) return true;
		    
		    // Stops in the reverse of Start's order: mass tools first, then the app chain.
		    m_arch.StopMassTools();
		    m_arch.StopAppChain();
		    
		    m_bStarted = false;
		    return true;
		}

        public bool PauseReceiving()
        {
            // Forwarded without checking m_bStarted.
            m_arch.PauseReceiving();
            return true;
        }
        
        public bool ResumeReceiving()
        {
            m_arch.ResumeReceiving();
            return true;
        }
        
        
        public bool Initialize()
        {
            if (m_bInitialized) return true;
            
            // The parser gets the architecture before it starts, and the architecture is
            // initialized only after the parser has started.
            m_xmlParser.SetArch(m_arch);
            m_xmlParser.Start();
    		m_arch.Initialize();
            m_bInitialized = true;
            return true;
        }
        
        
        public bool SyncTo(IPAddress ep)
        {
            // Reports true whatever the architecture does; its outcome is not surfaced.
            m_arch.SyncTo(ep);
            return true;
        }
        
		
		public bool Dispose()
		{
		   
		    // Stops first, so the architecture is no longer running when the parser and then the
		    // architecture are disposed.
		    Stop();
		    m_xmlParser.Dispose();
		    m_arch.Dispose();
			return true;
		}
		
		
		/// <summary>
		/// Raised with a null sender because the event is static. The null test and the call use
		/// one copy of the field, so a handler removed on another thread between them is no fault.
		/// </summary>
		public static void NotifyApp(byte[] dt)
        {
            AppDataReadyEventHandler handler = AppDataReadyEvent;
            if (handler != null)
                handler(null, new AppEventArgs(dt));
        }
        

        
	}
	
	
	
	
	
}
