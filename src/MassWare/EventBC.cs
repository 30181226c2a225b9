/*
 * Builds boolean event expressions over numeric data. The base class keeps an operator, two tags,
 * an index and a boolean result, and raises EventDataReadyEvent only while that result is true.
 * The compare subclass holds a left and a right double and recomputes the result whenever a side
 * changes. It can hand out per-side listeners for MassTool data events, so each incoming value
 * recomputes and notifies. MergeEvents joins two EventExpr operands into a compare node, copying a
 * value operand directly or subscribing the node's listener for that side.
 */
using System;
using MassTools;

namespace MassWare
{
	// event base class
	public class EventBC
	{
		
		
		/// <summary>
		/// ParseType yields ERROR for any text it does not recognise; EventComp.CalResult has no
		/// case for AND, OR or ERROR.
		/// </summary>
		public enum OPTYPE {AND, OR, GT, GE, EQ, LT, LE, ERROR};  // OPERATOR TYPE , eg. a > b
		public enum SIDETYPE {SD_LEFT, SD_RIGHT};		// side type
		
		
		
	
		public event EventHandler EventDataReadyEvent;
		protected bool m_bValue;
		protected string m_posTag;
		protected string m_negTag;
		protected OPTYPE opType;
		int m_nIdx;
		
		public EventBC()
		{
		}
		
		public void AddSubscriber(EventHandler handler)
		{
			EventDataReadyEvent += handler;
		}
		
		public void NotifySubScribers()
		{
		    // A false result notifies no one, so subscribers hear only of a result that is true at
		    // the moment of the call.
		    if (EventDataReadyEvent != null && m_bValue)
				EventDataReadyEvent(this, new EventArgs());
		}
		
		public static OPTYPE ParseType(string ptp)
		{
			OPTYPE ot = OPTYPE.ERROR;
			
			// Trim and upper-case make matching lenient: " ge " yields GE; an empty or unknown
			// string yields ERROR, and null throws from Trim.
			string tmp = ptp.Trim().ToUpper();
			if ("AND" == tmp)
			{
				ot = OPTYPE.AND;
			}
			else if ("OR" == tmp)
			{
				ot = OPTYPE.OR;
			}
			else if ("GT" == tmp)
			{
				ot = OPTYPE.GT;
			}
			else if ("GE" == tmp)
			{
				ot = OPTYPE.GE;
			}
			else if ("EQ" == tmp)
			{
				ot = OPTYPE.EQ;
			}
			else if ("LT" == tmp)
			{
				ot = OPTYPE.LT;
			}
			else if ("LE" == tmp)
			{
				ot = OPTYPE.LE;
			}
			return ot;
		}
		
		
		public void SetOPType(string ptp)
		{
			opType = ParseType(ptp);
		}
		
		public OPTYPE mOPType
		{
			get { return opType; }
			set{ opType = value; }
		}
		
		public string mPositiveTag
		{
			get{ return m_posTag; }
			set{ m_posTag = value; }
		}
		
		
		public int mIndex
		{
			get{ return m_nIdx; }
			set{ m_nIdx = value; }
		}
		public string mNegativeTag
		{
			get{ return m_negTag; }
			set{ m_negTag = value; }
		}
		
		
		public bool mValue
		{
			get { return m_bValue; }
		}
		
		public virtual bool IsValue()
		{
			return false;
		}
		
		public virtual void CalResult()
		{
		}
		
	}
	
	
	// compare event class
	class EventComp : EventBC
	{
	    MassToolDataReadyEventHandler mLeftEventHandler;
		MassToolDataReadyEventHandler mRightEventHandler;
		
		double m_dLeft;
		double m_dRight;
		
		public EventComp() {  }
		
		
		
		/// <summary>
		/// Creates each side's delegate once and returns that same instance on later calls;
		/// requesting either side also makes IsValue false from then on.
		/// </summary>
		public MassToolDataReadyEventHandler GetListener(SIDETYPE t)
		{
			switch(t)
			{
				case SIDETYPE.SD_LEFT:
				    if (mLeftEventHandler == null)
				    	mLeftEventHandler = new MassToolDataReadyEventHandler(LeftDataReceiveCallBack);
				    return mLeftEventHandler;
				case SIDETYPE.SD_RIGHT:
				    if (mRightEventHandler == null)
				        mRightEventHandler = new MassToolDataReadyEventHandler(RightDataReceiveCallBack);
				    return mRightEventHandler;
				default:
				        return null;
			}
		}
		
		
		/// <summary>
		/// Order matters: the value is stored, then CalResult updates m_bValue, and only then
		/// NotifySubScribers reads it.
		/// </summary>
		public void LeftDataReceiveCallBack(object sender, MassToolEventArgs e)
		{
			m_dLeft = e.mValue;
			CalResult();
			NotifySubScribers();
		}
		
		public void RightDataReceiveCallBack(object sender, MassToolEventArgs e)
		{
			m_dRight = e.mValue;
			CalResult();
			NotifySubScribers();
		}
		
		public double mLeftValue
		{
			get { return m_dLeft; }
			// The setters recompute but do not notify, unlike the listener callbacks.
			set { m_dLeft = value; CalResult(); }
		}
		
		public double mRightValue
		{
			get { return m_dRight; }
			set { m_dRight = value; CalResult();}
		}
		
		
		
		public override bool IsValue()
		{
			// True only while neither side's listener has been requested, that is, both operands
			// were set by value.
			if ( (mLeftEventHandler == null) 
				&& (mRightEventHandler == null) )
				return true;
			else
				return false;
		}
		
		public override void CalResult()
		{
			// Example: GE with left 3 and right 3 sets true; LT with 5 and 2 sets false. AND, OR
			// and ERROR match no case and leave m_bValue as it was, false on a fresh object.
			switch (opType)
			{
				case OPTYPE.GT:
					m_bValue = (m_dLeft > m_dRight);
					break;
				case OPTYPE.GE:
					m_bValue = (m_dLeft >= m_dRight);
					break;
				case OPTYPE.EQ:
					m_bValue = (m_dLeft == m_dRight);
					break;
				case OPTYPE.LT:
					m_bValue = (m_dLeft < m_dRight);
					break;
				case OPTYPE.LE:
					m_bValue = (m_dLeft <= m_dRight);
					break;
			}
		}
		
		
		public static string CreateKey(EventExpr left, EventExpr right, string type)
		{
			// The operator text goes in as given, not normalised: tags "a" and "b" with "gt" give
			// "agtb".
			return left.mPositiveTag + type + right.mPositiveTag;
		}
		
		public static EventComp MergeEvents(EventExpr left, EventExpr right, string type)
		{
			EventComp ec = new EventComp();
			// The operator is set before either value so the setters' CalResult already compares
			// with it.
			ec.SetOPType(type);
			ec.mPositiveTag = CreateKey(left, right, type);
			// left is not following the connector architecture
			if (left.IsValue())
				ec.mLeftValue = left.mValue;
			else// left is composite event call: addsubscriber()
				left.AddSubscriber(ec.GetListener(SIDETYPE.SD_LEFT));
			// right is not following the connector architecture
			if (right.IsValue())
				ec.mRightValue = right.mValue;
			else
				right.AddSubscriber(ec.GetListener(SIDETYPE.SD_RIGHT));
			return ec;
		}
	}


}
