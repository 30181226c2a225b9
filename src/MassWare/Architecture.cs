using System;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Net;
using System.Collections.Generic;

using MassTools;
using Masslets;

namespace MassWare
{
	/// <summary>
	/// This class provides the runtime infrastructure for masslets and measurement tools. 
	/// It defines a platformon which all MASSLETs can interact and synchronize with each other.
	/// </summary>
	public class Architecture
	{
		/// <summary>
		/// message type value definition
		/// </summary>
		public const int MASSWARE_SOCKET_PORT = 9730;

		public const int SYNCHRONIZATION_REQUEST = 255;
		public const int SYNCHRONIZATION_RESPONSE = 254;
		public const int SYNCHRONIZATION_EXIT = 253;
		public const int SYNCHRONIZATION_ASK = 252;

		public delegate void MassWareArchChangeEventHandler(object sender, MassWareArchEventArgs e);
		public event MassWareArchChangeEventHandler ArchChangeEvent;

		private Hashtable m_tbMassTools;
		private Hashtable m_tbProMasslets;
		private Hashtable m_tbReMasslets;

		private int m_idxProActs;
		private int m_idxReActs;

		private List<Actuator> m_listProActs;
		private List<Actuator> m_listReActs;
		
		private SyncRequest m_pktRequest;

		private UDPClient m_udpC;
		private UDPServer m_udpS;

		private List<IPAddress> m_listDests;

		private event Masslets.MassletDataReadyEventHandler SocketDataReadyEvent;

		public Architecture()
		{
			m_idxProActs = -1;
			m_idxReActs = -1;
			m_listProActs = new List<Actuator>();
			m_listReActs = new List<Actuator>();

			m_tbMassTools = new Hashtable();
			m_tbProMasslets = new Hashtable();
			m_tbReMasslets = new Hashtable();

			m_pktRequest = new SyncRequest();

			m_udpC = new UDPClient();
			m_udpS = new UDPServer(MASSWARE_SOCKET_PORT);

			m_listDests = new List<IPAddress>();
		}

		public bool Initialize()
		{
			// register listener to udpserver
			if (m_tbReMasslets.Count > 0)
			{
				m_udpS.DataReadyEvent += new UDPServer.UDPDataReadyEventHandler(UdpDataReceiveCallBack);
				m_udpS.Start();
			}

			return true;
		}

		public void Dispose()
		{
			// send a dispose message to other players
			IPAddress selfIp = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];

			foreach (IPAddress addr in m_listDests)
			{
				// invoke remote server to close
				if (!addr.Equals(selfIp))
					m_udpC.Send(SYNCHRONIZATION_EXIT, null, addr);
			}

			m_udpC.Close();
			m_udpS.Close();

			m_listProActs.Clear();
			m_listReActs.Clear();

			m_tbMassTools.Clear();
			m_tbProMasslets.Clear();
			m_tbReMasslets.Clear();

			m_listDests.Clear();

			m_pktRequest.Dispose();
		}

		public bool SyncTo(IPAddress ep)
		{
			m_udpC.Send(SYNCHRONIZATION_REQUEST, m_pktRequest.ToByteArray(), ep);
			return true;
		}

		public void StartAppChain()
		{
			// start masslets and measurement tool in application chain

			m_idxProActs = 0;
			m_listProActs[m_idxProActs].Start(true);
		}

		public void StopAppChain()
		{
			m_listProActs[m_idxProActs].Stop(true);
		}

		public void StartMassTools()
		{
			// start all the measurement tools
			IDictionaryEnumerator it = m_tbMassTools.GetEnumerator();
			while (it.MoveNext())
			{
				MassWare.MassToolReflectObject ob = (MassWare.MassToolReflectObject)it.Value;
				MethodInfo method = ob.type.GetMethod("Start");
				method.Invoke(ob.obj, null);
			}
		}

		public void StopMassTools()
		{
			// stop all the measurement tools
			IDictionaryEnumerator it = m_tbMassTools.GetEnumerator();
			while (it.MoveNext())
			{
				MassWare.MassToolReflectObject ob = (MassWare.MassToolReflectObject)it.Value;
				MethodInfo method = ob.type.GetMethod("Stop");
				method.Invoke(ob.obj, null);
			}
		}

		/// <summary>
		/// resolve the app configure information
		/// </summary>
		public void AddActuator(EventBC eve, Actuator pact, Actuator ract)
		{
			pact.mUdpClient = m_udpC;

			eve.mIndex = m_listProActs.Count;
			m_listProActs.Add(pact);
			// add event handle from bc
			eve.AddSubscriber(new EventHandler(EventReceivingCallBack));

			// reactive actuator could be null
			if (ract != null)
				m_pktRequest.Add((byte)eve.mIndex, ract);
		}

		public void AddAwareTool(string id, MassWare.MassToolReflectObject rfob)
		{
			m_tbMassTools.Add(id, rfob);
		}

		public void AddProAwarelet(string id, MassWare.MassletReflectObject rfob)
		{
			m_tbProMasslets.Add(id, rfob);
		}

		public void AddReAwarelet(string id, MassWare.MassletReflectObject rfob)
		{
			m_tbReMasslets.Add(id, rfob);
		}

		public void SetAppParameter(string name, string func, Object[] paramlist)
		{
			// invoke the function on the measurement tools with this name
			IDictionaryEnumerator itt = m_tbMassTools.GetEnumerator();
			while (itt.MoveNext())
			{
				MassWare.MassToolReflectObject ob = (MassWare.MassToolReflectObject)itt.Value;
				if (ob.name == name)
				{
					MethodInfo method = ob.type.GetMethod(func);
					method.Invoke(ob.obj, paramlist);
				}
			}

			IDictionaryEnumerator itm = m_tbProMasslets.GetEnumerator();
			while (itm.MoveNext())
			{
				MassWare.MassletReflectObject ob = (MassWare.MassletReflectObject)itm.Value;
				if (ob.name == name)
				{
					MethodInfo method = ob.type.GetMethod(func);
					method.Invoke(ob.obj, paramlist);
				}
			}

			IDictionaryEnumerator itd = m_tbReMasslets.GetEnumerator();
			while (itd.MoveNext())
			{
				MassWare.MassletReflectObject ob = (MassWare.MassletReflectObject)itd.Value;
				if (ob.name == name)
				{
					MethodInfo method = ob.type.GetMethod(func);
					method.Invoke(ob.obj, paramlist);
				}
			}
		}

		public Hashtable mMassTools
		{
			get { return m_tbMassTools; }
			set { m_tbMassTools = value; }
		}

		public Hashtable mProMasslets
		{
			get { return m_tbProMasslets; }
			set { m_tbProMasslets = value; }
		}

		public Hashtable mReMasslets
		{
			get { return m_tbReMasslets; }
			set { m_tbReMasslets = value; }
		}
		/// <summary>
		/// If context evnet generated, if the proactive type changes,
		/// This function will be invoked
		/// 
		/// disadvantage of this design: all the proactive actuators have 
		///							     to be local
		/// </summary>
		public void EventReceivingCallBack(object sender, EventArgs e)
		{
			int idx = ((EventBC)sender).mIndex;

			// if current is the same
			if (m_idxProActs == idx)
				return;

			// stop current one
			m_listProActs[m_idxProActs].Stop(false);

			// start new current
			m_idxProActs = idx;
			m_listProActs[m_idxProActs].Start(false);

			Console.WriteLine("\nproactive actuator change!\n");

			// so tell the upper level application to readapt
			if(ArchChangeEvent != null)
				ArchChangeEvent(this, new MassWareArchEventArgs(MassWareArchEventArgs.PROACTIVE_CHANGE, m_listProActs[m_idxProActs].mStructure));
		}

		/// <summary>
		/// here, since all the messages are handled by mass infrastructure
		/// we must differentiate the messages from the MASSLETs
		/// such as:
		/// 0. synchronization request
		/// 1. synchronization response
		/// 2. synchronization exit
		/// 3. synchronization ask
		/// 4. payload for the reactive actuators
		/// </summary>
		public void UdpDataReceiveCallBack(object sender, UDPEventArgs e)
		{
			switch (e.m_type)
			{
				case SYNCHRONIZATION_REQUEST:
					{
						ProcSyncRequestInfo(e.m_ipAddr, e.m_data);
					} break;
				case SYNCHRONIZATION_RESPONSE:
					{
						ProcSyncResponseInfo(e.m_ipAddr, e.m_data);
					} break;
				case SYNCHRONIZATION_EXIT:
					{
						ProcSyncExitInfo(e.m_ipAddr, e.m_data);
					} break;
				case SYNCHRONIZATION_ASK:
					{
						ProcSyncAskInfo(e.m_ipAddr, e.m_data);
					} break;
				default:
					{
						ProcessPayload(e.m_type, e.m_ipAddr, e.m_data);
					} break;
			}
		}

		public void ProcSyncRequestInfo(IPAddress addr, byte[] data)
		{
			SyncRequest req = SyncRequest.FromByteArray(data);
			SyncReply reply = new SyncReply();

			foreach (SyncRequest.RequestPair pair in req.mPacket)
			{
				Actuator act = new Actuator();
				act.mActuator = pair.m_CompntList;
				act.mSyncType = (Actuator.SYNCTYPE)pair.m_type;
                
				// insert desitnation address 
				BuildActuator(act, m_tbReMasslets);
				act.AddDestination(addr, pair.m_idProActuator);

				byte idSync = 0;

				if (m_listReActs.Count == 0)
					m_listReActs.Add(act);
				else
				{
					// the one to insert already exists or not?
					for (; idSync < m_listReActs.Count; ++idSync)
					{
						if (m_listReActs[idSync] == null)
							continue;
						Actuator.AMDestination dest = m_listReActs[idSync].GetFirstDestination();
						// the remote one was already sent before
						if (dest.endPoint.Equals(addr) && dest.activeHeader == pair.m_idProActuator)
							break;
					}

					// a new one
					if (idSync == m_listReActs.Count)
						m_listReActs.Add(act);
					else
						ReplaceReActuator(idSync, act);
				}

				reply.Add(pair.m_idProActuator, idSync);
			}

			m_udpC.Send(SYNCHRONIZATION_RESPONSE, reply.ToByteArray(), addr);
		}

		public void ProcSyncResponseInfo(IPAddress addr, byte[] data)
		{
			SyncReply reply = SyncReply.FromByteArray(data);

			foreach (SyncReply.ReplyPair pair in reply.mPacket)
			{
				if (pair.m_idProActuator < 0 || pair.m_idProActuator >= m_listProActs.Count)
					continue;

				m_listProActs[pair.m_idProActuator].AddDestination(addr, pair.m_idSyncActuator);
			}

			// add new destination address to the address list
			m_listDests.Add(addr);
		}

		public void ProcSyncExitInfo(IPAddress addr, byte[] data)
		{
			// other peers address their entries by position, so the entry is emptied, not removed
			for (int i = 0; i < m_listReActs.Count; i++)
			{
				if (m_listReActs[i] == null)
					continue;
				Actuator.AMDestination dest = m_listReActs[i].GetFirstDestination();
				if (dest.endPoint.Equals(addr))
					ReplaceReActuator(i, null);
			}

			for (int i = 0; i < m_listDests.Count; ++i)
			{
				if (m_listDests[i].Equals(addr))
				{
					m_listDests.RemoveAt(i);
					i--;
				}
			}

			foreach (Actuator act in m_listProActs)
				act.RemoveDestination(addr);
		}

		/// <summary>
		/// A running entry that is replaced or emptied is stopped first; the next payload then
		/// starts whichever entry it names.
		/// </summary>
		private void ReplaceReActuator(int idx, Actuator act)
		{
			if (idx == m_idxReActs)
			{
				m_listReActs[idx].Stop(false);
				m_idxReActs = -1;
			}
			m_listReActs[idx] = act;
		}

		public void ProcSyncAskInfo(IPAddress addr, byte[] data)
		{
			// part application receive the message, send out its prolet syncReq
			SyncTo(addr);
		}

		public void ProcessPayload(int idx, IPAddress addr, byte[] data)
		{
			// if the char is not in reactive actuator list
			// maybe the chain of other application (maybe not running yet)
			// but need reactive actuator information
			if (m_listReActs == null || idx >= m_listReActs.Count || m_listReActs[idx] == null)
			{
				m_udpC.Send(SYNCHRONIZATION_ASK, null, addr);
				return;
			}

			// if reactive actuator changes
			if (m_idxReActs != idx)
			{
				// if already receivd some reactive actuator
				// or synchronization changes reactive actuator index
				if (m_idxReActs >= 0)
					m_listReActs[m_idxReActs].Stop(false);

				// start new current
				m_idxReActs = idx;
				Masslets.MassletDataReadyEventHandler[] list = m_listReActs[m_idxReActs].GetSocketEventHandler();

				SocketDataReadyEvent = null;

				foreach (MassletDataReadyEventHandler ev in list)
					SocketDataReadyEvent += ev;

				m_listReActs[m_idxReActs].Start(false);
				Console.WriteLine("\nreactive actuator change!\n");

				// so tell the upper level application to readapt
				if (ArchChangeEvent != null)
					ArchChangeEvent(this, new MassWareArchEventArgs(MassWareArchEventArgs.REACTIVE_CHANGE, m_listReActs[m_idxReActs].mStructure));
			}

			//  masslets in reactive act chain begins execution
			SocketDataReadyEvent(this, new MassletEventArgs(data));
		}

		public void BuildActuator(Actuator act, Hashtable tb)
		{
			for (int i = 0; i < act.mActuator.Count; ++i)
			{
				MassWare.MassletReflectObject pro = act.mActuator[i];
				MassWare.MassletReflectObject item = (MassWare.MassletReflectObject)tb[pro.name];
				pro.asb = item.asb;
				pro.type = item.type;
				pro.obj = item.obj;

				// insert parameter
				IDictionaryEnumerator it = item.tbparam.GetEnumerator();
				while (it.MoveNext())
				{
					if (!pro.tbparam.ContainsKey(it.Key))
						pro.tbparam.Add(it.Key, it.Value);
				}

				act.mActuator[i] = pro;
			}
		}

		public void PauseReceiving()
		{
			if (m_udpS != null)
				m_udpS.Pause();
		}

		public void ResumeReceiving()
		{
			if (m_udpS != null)
				m_udpS.Resume();
		}
	}
}
