/*
 * Combines two EventBC operands into one boolean node whose value is their AND or OR. MergeEvents
 * builds the node and copies an operand's value if it already has one. Otherwise it subscribes the
 * node's left or right listener to that operand. When a listener fires, its side becomes true, the
 * result is recomputed and the node notifies its own subscribers, so merged nodes form a chain of
 * notifications.
 */
using System;

namespace MassWare
{
    class EventBool : EventBC
    {
        EventHandler mLeftEventHandler;
        EventHandler mRightEventHandler;

        bool m_bLeft, m_bRight;
        public EventBool()
        {
        }


        /// <summary>
        /// Each listener is created lazily once, and later calls return the same instance.
        /// </summary>
        public EventHandler GetListener(SIDETYPE t)
        {
            switch (t)
            {
                case SIDETYPE.SD_LEFT:
                    if (mLeftEventHandler == null)
                        mLeftEventHandler = new EventHandler(LeftDataReceiveCallBack);
                    return mLeftEventHandler;
                case SIDETYPE.SD_RIGHT:
                    if (mRightEventHandler == null)
                        mRightEventHandler = new EventHandler(RightDataReceiveCallBack);
                    return mRightEventHandler;
                default:
                    return null;
            }
        }
        public void LeftDataReceiveCallBack(object sender, EventArgs e)
        {
            // Any event on this side counts as true, and its arguments are ignored.
            m_bLeft = true;
            CalResult();
            NotifySubScribers();
        }
        public void RightDataReceiveCallBack(object sender, EventArgs e)
        {
            m_bRight = true;
            CalResult();
            NotifySubScribers();
        }

        public bool mLeftValue
        {
            get { return m_bLeft; }
            set
            {
                m_bLeft = value; CalResult();
            }
        }
        public bool mRightValue
        {
            get { return m_bRight; }
            set
            {
                m_bRight = value; CalResult();
            }
        }

        public override bool IsValue()
        {
            // Once either listener exists, the node waits on an operand and reports no fixed
            // value, so a further merge subscribes to it instead of copying.
            if (mLeftEventHandler != null || mRightEventHandler != null) return false;
            return true;
        }


        public override void CalResult()
        {
            // An opType other than AND or OR leaves m_bValue unchanged.
            switch (opType)
            {
                case OPTYPE.AND:                    
                    m_bValue = m_bLeft && m_bRight;
                    break;
                case OPTYPE.OR:
                    m_bValue = m_bLeft || m_bRight;
                    break;
                default: break;
            }
        }

        public static string CreateKey(EventBC left, EventBC right, string type)
        {
            // Tags "a" and "b" with type "AND" give "aANDb".
            return left.mPositiveTag + type + right.mPositiveTag;
        }
        public static EventBool MergeEvents(EventBC left, EventBC right, string type)
        {
            EventBool hEvent= new EventBool();
            // Set before the operand values, because the value setters call CalResult, which reads
            // opType.
            hEvent.SetOPType(type);
            hEvent.mPositiveTag = CreateKey(left, right, type);
            if (left.IsValue())
                hEvent.mLeftValue = left.mValue;
            else
                left.AddSubscriber(hEvent.GetListener(SIDETYPE.SD_LEFT));
            if (right.IsValue())
                hEvent.mRightValue = right.mValue;
            else
                right.AddSubscriber(hEvent.GetListener(SIDETYPE.SD_RIGHT));
            return hEvent;
        }
    }
}
