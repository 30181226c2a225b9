/*
 * Keeps a keyed table of student records and fans teacher traffic out to them. Chat data goes
 * through each record's own socket, either to every connected student or only to the active one.
 * Video and slide data go as UDP datagrams through two shared sockets to each record's matching
 * endpoint. The active key is either "All" or a table key, and setting it moves the highlighted
 * picture box border. Close shuts the per-student sockets, empties the table and resets the key to
 * "All".
 */
namespace Teacher
{
    using System.Collections;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;

    public class StudentRecord
    {
        public IPEndPoint m_endPointVideo;
        public IPEndPoint m_endPointAudio;
        public IPEndPoint m_endPointSlide;
        public Socket m_sockChbox;
        public PictureBox m_picBox;
        public string m_strName;
    }

    public class StudentTable
    {
        /// <summary>
        /// Maps each string key to a StudentRecord; the active key and the indexer use the same
        /// keys.
        /// </summary>
        private Hashtable m_studentClients;
        /// <summary>
        /// Holds "All" or a key expected to be in the table; SendMsg and the property setter index
        /// the table with it, so a key with no record gives a null record and a
        /// NullReferenceException.
        /// </summary>
        private string m_strActiveKey;
        private Socket sockVideo;
        private Socket sockSlide;

        public StudentTable(int n)
        {
            this.m_studentClients = new Hashtable(n);
            this.m_strActiveKey = "All";
            // These two UDP sockets are never bound here; SendTo binds them implicitly, and one
            // socket serves every student.
            this.sockVideo = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            this.sockSlide = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        public void Close()
        {
            // Each record's socket is closed and nulled before the table is cleared, and the key
            // is reset so later sends don't index a removed key.
            IDictionaryEnumerator enumerator = this.m_studentClients.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (((StudentRecord) enumerator.Value).m_sockChbox != null)
                {
                    ((StudentRecord) enumerator.Value).m_sockChbox.Close();
                    ((StudentRecord) enumerator.Value).m_sockChbox = null;
                }
            }
            this.m_studentClients.Clear();
            this.m_strActiveKey = "All";
        }

        public void Add(string key, StudentRecord record)
        {
            // Hashtable.Add throws ArgumentException on a duplicate key, while the indexer's setter
            // overwrites.
            this.m_studentClients.Add(key, record);
        }

        public bool ContainsKey(string key)
        {
            return this.m_studentClients.ContainsKey(key);
        }

        public void SendMsg(byte[] data)
        {
            // "All" broadcasts only to students with a connected chat socket; otherwise the single
            // active student receives the message unless its chat socket is null.
            if (this.m_strActiveKey == "All")
            {
                IDictionaryEnumerator enumerator = this.m_studentClients.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    if (((StudentRecord) enumerator.Value).m_sockChbox != null && ((StudentRecord) enumerator.Value).m_sockChbox.Connected)
                    {
                        ((StudentRecord) enumerator.Value).m_sockChbox.Send(data);
                    }
                }
            }
            else if (((StudentRecord) this.m_studentClients[this.m_strActiveKey]).m_sockChbox != null)
            {
                ((StudentRecord) this.m_studentClients[this.m_strActiveKey]).m_sockChbox.Send(data);
            }
        }

        public void SendSlide(byte[] data)
        {
            try
            {
                IDictionaryEnumerator enumerator = this.m_studentClients.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    EndPoint endPoint = ((StudentRecord) enumerator.Value).m_endPointSlide;
                    if (endPoint != null)
                    {
                        // A SocketException for one endpoint ends the loop, so students later in
                        // enumeration order miss this datagram; the error is only shown in a
                        // message box.
                        this.sockSlide.SendTo(data, endPoint);
                    }
                }
            }
            catch (SocketException exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        public void SendVideo(byte[] data)
        {
            try
            {
                IDictionaryEnumerator enumerator = this.m_studentClients.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    EndPoint endPoint = ((StudentRecord) enumerator.Value).m_endPointVideo;
                    if (endPoint != null)
                    {
                        // As in SendSlide, one failing endpoint stops delivery to the remaining
                        // students for this frame.
                        this.sockVideo.SendTo(data, endPoint);
                    }
                }
            }
            catch (SocketException exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        public StudentRecord this[string key]
        {
            get
            {
                // Hashtable returns null for a missing key, so callers get null rather than an
                // exception.
                return (StudentRecord) this.m_studentClients[key];
            }
            set
            {
                // Unlike Add, this setter adds or silently replaces a record.
                this.m_studentClients[key] = value;
            }
        }

        public string m_strActiveClientIP
        {
            get
            {
                return this.m_strActiveKey;
            }
            set
            {
                // Switching from key A to key B sets A's border to FixedSingle and B's to Fixed3D;
                // switching to "All" only resets A, and an unknown value throws before the key
                // changes.
                if (this.m_strActiveKey != "All")
                {
                    this[this.m_strActiveKey].m_picBox.BorderStyle = BorderStyle.FixedSingle;
                }
                if (value != "All")
                {
                    this[value].m_picBox.BorderStyle = BorderStyle.Fixed3D;
                }
                this.m_strActiveKey = value;
            }
        }
    }
}
