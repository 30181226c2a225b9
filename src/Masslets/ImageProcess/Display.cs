/*
 * Draws incoming image bytes, scaled to a set size, onto a window surface, then forwards the same
 * bytes to its own subscribers. An upstream stage gets the receive handler from GetSubscriber and
 * calls it, while downstream stages attach through AddSubscriber. The window handle and size are
 * read on every callback.
 */
using System;
using Masslets;
using System.Drawing;

namespace Masslets.ImageProcess
{
    public class Display:Masslet, DataOutput, DataInput
    {
        private IntPtr m_dispHandle;
        private int m_width;
        private int m_height;

        public event MassletDataReadyEventHandler DataReadyEvent;
        public MassletDataReadyEventHandler DataRequestHandler;


        public Display() { }
        public Display(IntPtr p, int w, int h)
        {
            m_dispHandle = p;
            m_width = w;
            m_height = h;
        }

        void DataOutput.AddSubscriber(MassletDataReadyEventHandler subs, bool bAdd)
        {
            if(bAdd)
                DataReadyEvent += subs;
            else
		        DataReadyEvent -= subs;
        }

        MassletDataReadyEventHandler DataInput.GetSubscriber()
        {
            // The delegate is made once and reused, so an upstream can later remove the same
            // instance with -=.
            if(DataRequestHandler == null)
                DataRequestHandler = DataReceiveCallBack;
            return DataRequestHandler;
        }

        public void DataReceiveCallBack(object sender, MassletEventArgs e)
        {
            Image img, thumbnail;
            Graphics g;
            
            img = Converters.byteArrayToImage(e.mData);
            // Scales to exactly m_width by m_height without keeping the aspect ratio, so a 640x480
            // image becomes 100x100 if both are 100.
            thumbnail = img.GetThumbnailImage(m_width, m_height, null, new System.IntPtr());
            g = Graphics.FromHwnd(m_dispHandle);
            g.DrawImage(thumbnail, 0, 0, m_width, m_height);
            g.Dispose();
            thumbnail.Dispose();
            img.Dispose();

            // Subscribers get the original bytes, not the thumbnail.
            if (DataReadyEvent != null)
            {
                DataReadyEvent(this, new MassletEventArgs(e.mData));
            }  
        }
 
        public override bool Start()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool Stop()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The next callback draws with these values.
        /// </summary>
        public void SetDisplayInf(IntPtr p, int w, int h)
        {
            m_dispHandle = p;
            m_width = w;
            m_height = h;
        }
    }
}
