/*
 * Loads a set of reflected components, wires their outputs to each other or to the host, sets
 * their parameters and starts or stops them. InitializeConnection walks each component's output
 * table. "Socket" outputs get SocketDataReadyHandler, which sends data to every UDP destination
 * through the assigned UDPClient. "Application" outputs get AppDataReadyHandler, which passes data
 * to MassWare.NotifyApp. Any other key names a target component, whose matching input method
 * supplies the handler. Start connects, applies parameters and optionally starts components, while
 * Stop disconnects and optionally stops them, so components, destinations and mUdpClient must be
 * set first.
 */
using System;
using static MassWare.MassWare;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using Masslets;
using System.Net;

namespace MassWare
{
    public class Actuator
    {
        //INPUT CONNECTOR
        public const string SOCKET_INTERFACE = "Socket";//网络数据
        public const string APPLICATION_INTERFACE = "Application";//其他数据接口，包括有界面的接口
        public const string START_INTERFACE = "Start";//控制信息

        /// <summary>
        /// Order of this list sets the order in which components are wired, given parameters and
        /// started, and the order of names in mStructure.
        /// </summary>
        List<MassletReflectObject> mCompntList;//构件完整列表，反映了构件之间的联系	
        
		public enum SYNCTYPE : int {Sync, Async};
        /// <summary>
        /// Enum default makes this Sync until SetSyncType or mSyncType changes it.
        /// </summary>
        SYNCTYPE m_syncType;

        /// <summary>
        /// Used by SocketDataReadyCallBack, so it must be assigned through mUdpClient before any
        /// socket output fires.
        /// </summary>
        UDPClient m_udpSender;


        /// <summary>
        /// Chain of short component names built by InitializeConnection, e.g. names "A.B.Cam" then
        /// "X.Enc" give "Cam -&gt; Enc".
        /// </summary>
        public string mStructure;

        #region DataReadyEventHandler
        /// <summary>
        /// Created once in the constructor, so the same delegate instances are passed on every
        /// connect and disconnect call.
        /// </summary>
        public MassletDataReadyEventHandler SocketDataReadyHandler;
        public MassletDataReadyEventHandler AppDataReadyHandler;
        #endregion

        //发送数据的目标及相关设置
        public struct AMDestination
        {
            public IPAddress endPoint;
            /// <summary>
            /// Passed as the first argument to UDPClient.Send for this destination.
            /// </summary>
            public byte activeHeader; // Header of package
        };
        /// <summary>
        /// Duplicates are allowed, and each entry gets its own send.
        /// </summary>
        List<AMDestination> m_listDests;

        public Actuator()
        {
            mCompntList = new List<MassletReflectObject>();
            m_listDests = new List<AMDestination>();

            SocketDataReadyHandler = new MassletDataReadyEventHandler(SocketDataReadyCallBack);
            AppDataReadyHandler = new MassletDataReadyEventHandler(AppDataReadyCallBack);
        }

        #region Set Method
        public void SetSyncType(string tp)
        {
            // Trim tolerates surrounding spaces but matching is case-sensitive; any other string
            // leaves the current mode unchanged.
            if (tp.Trim() == "Sync")
                m_syncType = SYNCTYPE.Sync;
            else if (tp.Trim() == "Async")
                m_syncType = SYNCTYPE.Async;
        }
        public SYNCTYPE mSyncType
        {
            get { return m_syncType; }
            set { m_syncType = value; }
        }
        public void AddMasslet(MassletReflectObject rfob)
        {
            mCompntList.Add(rfob);
        }
        public List<MassletReflectObject> mActuator
        {
            get { return mCompntList; }
            set { mCompntList = value; }
        }
        public UDPClient mUdpClient
        {
            get { return m_udpSender; }
            set { m_udpSender = value; }
        }
        #endregion

        public void AddDestination(IPAddress ep, byte type)
        {
            AMDestination dest;
            dest.endPoint = ep;
            dest.activeHeader = type;
            m_listDests.Add(dest);
        }
        public AMDestination GetFirstDestination()
        {
            // Indexes slot 0 directly, so an empty list throws ArgumentOutOfRangeException.
            return m_listDests[0];
        }
        public void RemoveDestination(IPAddress ep)
        {
            AMDestination dest;
            for (int i = 0; i < m_listDests.Count; i++)
            {
                dest = m_listDests[i];
                // Matches on address only, so every entry for that address is removed whatever its
                // header byte.
                if (dest.endPoint.Equals(ep))
                {
                    m_listDests.RemoveAt(i);
                    // Steps back so the element that shifted into slot i is checked too.
                    i--;
                }
            }
        }

        #region Start Actuator and its Masslets
        /// <summary>
        /// Connections are made before parameters are set, and the component start methods run
        /// last. Always returns true.
        /// </summary>
        public bool Start(bool bInitial)
        {
            InitializeConnection(true);
            InitializeParameter();

            if (bInitial)
                StartMasslets();

            return true;
        }
        /// <summary>
        /// Disconnects with the same handlers used to connect, and calls the stop methods only when
        /// bfinal is set. Parameters are left as they are.
        /// </summary>
        public bool Stop(bool bfinal)
        {
            InitializeConnection(false);
            if (bfinal)
                StopMasslets();
            return true;
        }
        /// <summary>
        /// Each output entry is keyed by "Socket", "Application" or a target component name, and
        /// its Connector names the interface type and the method that takes (handler, bConnect).
        /// </summary>
        public void InitializeConnection(bool bConnect)
        {
            MethodInfo mi;
            List<string> tblastname = new List<string>();
            foreach (MassletReflectObject rfob in mCompntList)
            {
                // Records each short name once, in order of first appearance.
                if (!tblastname.Contains(getLastName(rfob.name)))
                    tblastname.Add(getLastName(rfob.name));
                foreach (DictionaryEntry objout in rfob.tbOutput)
                {

                    Connector conn = (Connector)objout.Value;
                    if ((string)objout.Key == SOCKET_INTERFACE)
                    {
                        Type tpoutinterface = rfob.asb.GetType(conn.interf);
                        object[] arg = new object[] { SocketDataReadyHandler, bConnect };
                        mi = tpoutinterface.GetMethod(conn.func);
                        mi.Invoke(rfob.obj, arg);
                        //Socket data needs to be forwarded to another place                    
                    }
                    else if ((string)objout.Key == APPLICATION_INTERFACE)//INTERFACE WITH APPLICATION
                    {
                        //HERE USING EVENT HANDLER "AppDataReady", should be the same as SOCKET ONE
                        Type tpoutinterface = rfob.asb.GetType(conn.interf);
                        object[] arg = new object[] { AppDataReadyHandler, bConnect };
                        mi = tpoutinterface.GetMethod(conn.func);
                        mi.Invoke(rfob.obj, arg);
                    }
                    else
                    {
                        MassletReflectObject target = new MassletReflectObject();
                        Connector tgtin = new Connector();
                        // The first component with that name wins, and the inner break keeps the
                        // first input entry keyed by the source's name.
                        for (int i = 0; i < mCompntList.Count; i++)
                        {
                            if (mCompntList[i].name == (string)objout.Key)
                            {
                                target = mCompntList[i];
                                foreach (DictionaryEntry tgtinput in target.tbInput)
                                {
                                    if (rfob.name == (string)tgtinput.Key)
                                    {
                                        tgtin = (Connector)tgtinput.Value;
                                        break;
                                    }
                                }
                                break;
                            }
                        }

                        Type tpinobj = target.asb.GetType(tgtin.interf);
                        mi = tpinobj.GetMethod(tgtin.func);
                        // The target's input method is called with no arguments, and its return
                        // value is passed on as the handler, on disconnect as well as connect.
                        object[] arg = new object[] { mi.Invoke(target.obj, null), bConnect };

                        Type tpoutinterface = rfob.asb.GetType(conn.interf);
                        mi = tpoutinterface.GetMethod(conn.func);
                        mi.Invoke(rfob.obj, arg);

                        // Adds targets too, so a component reached only as a target still shows in
                        // mStructure.
                        if (!tblastname.Contains(getLastName(target.name)))
                            tblastname.Add(getLastName(target.name));
                    }
                }
            }
            mStructure = tblastname[0];
            for (int i = 1; i < tblastname.Count; i++)
                mStructure += " -> " + tblastname[i];

        }
        public void InitializeParameter()
        {
            foreach (MassletReflectObject rfob in mCompntList)
                foreach (DictionaryEntry paramentry in rfob.tbparam)
                {
                    ParamObject paramobj = (ParamObject)paramentry.Value;
                    // The stored type is prefixed with "System.", so "Int32" gives System.Int32,
                    // and the string value is converted with Convert.ChangeType.
                    Type paramtype = Type.GetType("System." + paramobj.type);
                    object[] valueparam = new object[] { Convert.ChangeType(paramobj.value, paramtype, null) };
                    // The parameter key is the name of a one-argument method on the component's
                    // own type.
                    MethodInfo m = rfob.type.GetMethod((string)paramentry.Key);
                    m.Invoke(rfob.obj, valueparam);
                }
        }
        public void StartMasslets()
        {
            foreach (MassletReflectObject rfob in mCompntList)
                foreach (DictionaryEntry in_entry in rfob.tbInput)
                {

                    Connector conn = (Connector)in_entry.Value;
                    // Only the input entry keyed "Start" is used, and its func method is called
                    // with no arguments.
                    if ((string)in_entry.Key == START_INTERFACE)
                    {
                        MethodInfo mi = rfob.type.GetMethod(conn.func);
                        mi.Invoke(rfob.obj, null);
                    }
                }
        }
        public void StopMasslets()
        {
            foreach (MassletReflectObject rfob in mCompntList)
                foreach (DictionaryEntry in_entry in rfob.tbInput)
                {

                    Connector conn = (Connector)in_entry.Value;
                    if ((string)in_entry.Key == START_INTERFACE)
                    {
                        // Stop calls the method named by the Start entry's interf field, not its
                        // func field.
                        MethodInfo mi = rfob.type.GetMethod(conn.interf);
                        mi.Invoke(rfob.obj, null);
                    }
                }
        }
        #endregion


        #region Events Callback Functions
        public void SocketDataReadyCallBack(object sender, MassletEventArgs e)
        {
            // forward the data to network
            foreach (AMDestination dest in m_listDests)
            {
				// Every destination gets the same payload with its own header byte. With no
				// destinations, nothing is sent.
				m_udpSender.Send(dest.activeHeader, e.mData, dest.endPoint);
            }
        }

        public void AppDataReadyCallBack(object sender, MassletEventArgs e)
        {
            // forward the data to the application
            MassWare.NotifyApp(e.mData);
        }
        /// <summary>
        /// Collects the handler returned by the "Socket" input method of each component that has
        /// one. Components without one add nothing, so the array can be empty.
        /// </summary>
        public MassletDataReadyEventHandler[] GetSocketEventHandler()
        {
            List<MassletDataReadyEventHandler> f = new List<MassletDataReadyEventHandler>();
            foreach (MassletReflectObject rfob in mCompntList)
            {
                if (rfob.tbInput.ContainsKey(SOCKET_INTERFACE))//来自网络的话，调用接收数据类型
                {
                    Type tpinterface = rfob.asb.GetType(((Connector)rfob.tbInput[SOCKET_INTERFACE]).interf);
                    MethodInfo m = tpinterface.GetMethod(((Connector)rfob.tbInput[SOCKET_INTERFACE]).func);
                    f.Add((MassletDataReadyEventHandler)m.Invoke(rfob.obj, null));
                }
            }
            return f.ToArray();
        }
        public MassletDataReadyEventHandler[] GetAppEventHandler()
        {
            return null;
        }
        #endregion

        #region Tools
        /// <summary>
        /// "a.b.c" gives "c", and a string without dots comes back whole.
        /// </summary>
        public string getLastName(string orgstr)
        {
            string[] tkstr = orgstr.Split('.');
            return tkstr[tkstr.Length - 1];
        }
        #endregion

    }
}
