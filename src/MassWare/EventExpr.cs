/*
 * Builds a tree of nodes that recompute an arithmetic value whenever a measurement tool reports a
 * reading. A leaf registers a listener with its tool. A merged node listens to its operands'
 * EventDataReadyEvent through separate left and right listeners, recomputes with CalResult and
 * raises its own event, so a reading flows from leaf to root. Constant nodes have no listener and
 * are folded into the parent when merged.
 */
using System;
using System.Collections;
using System.Reflection;

using MassTools;

namespace MassWare
{
	class EventExpr
	{
		public enum SIDETYPE { SD_SOLO, SD_LEFT, SD_RIGHT };
		public enum OPTYPE { OP_NONE, OP_ADD, OP_SUB, OP_MUL, OP_DIV };

        /// <summary>
        /// Each listener is created once by GetListener and then kept; whether any exists is how
        /// IsValue tells a constant node from a live one.
        /// </summary>
        private MassTools.MassToolDataReadyEventHandler mToolEventHandler;
        private MassTools.MassToolDataReadyEventHandler mLeftEventHandler;
        private MassTools.MassToolDataReadyEventHandler mRightEventHandler;

		private double m_dValue;
		private double m_dLeft;
		private double m_dRight;

		private OPTYPE opType;

		private string m_posTag;
		private string m_negTag;

		public event MassTools.MassToolDataReadyEventHandler EventDataReadyEvent;

		public EventExpr()
		{
			opType = OPTYPE.OP_NONE;
			EventDataReadyEvent = null;

			mToolEventHandler = null;
			mLeftEventHandler = null;
			mRightEventHandler = null;
		}

		public EventExpr(double value)
		{
			opType = OPTYPE.OP_NONE;
			// A constant's tag is its printed value, e.g. 2.5 gives "2.5", so equal constants
			// produce equal keys in CreateKey.
			m_posTag  = "" + value;
			m_dValue = value;

			EventDataReadyEvent = null;

			mToolEventHandler = null;
			mLeftEventHandler = null;
			mRightEventHandler = null;
		}

		// constructor used by leaf node
		public EventExpr(MassWare.MassToolReflectObject rfob, string tag)
		{
			opType = OPTYPE.OP_NONE;
			m_posTag = tag;

			// The SOLO listener is the only argument passed to the tool's output method, which is
			// looked up by name through reflection; if no method has that name, GetMethod returns
			// null and the Invoke call throws.
			Object[] args = new Object[] { GetListener(SIDETYPE.SD_SOLO) };

			MethodInfo outfunc = rfob.type.GetMethod(rfob.outfunc);
			outfunc.Invoke(rfob.obj, args);

			EventDataReadyEvent = null;

			mLeftEventHandler = null;
			mRightEventHandler = null;
		}

		public void AddSubscriber(MassTools.MassToolDataReadyEventHandler handler)
		{
			EventDataReadyEvent += handler;
		}

		public MassTools.MassToolDataReadyEventHandler GetListener(SIDETYPE t)
		{
			switch (t)
			{
				case SIDETYPE.SD_SOLO: 
				{
					if (mToolEventHandler == null)
						mToolEventHandler = new MassTools.MassToolDataReadyEventHandler(ToolDataReceiveCallBack);

					return mToolEventHandler;
				}
				case SIDETYPE.SD_LEFT:
				{
					if (mLeftEventHandler == null)
						mLeftEventHandler = new MassTools.MassToolDataReadyEventHandler(LeftDataReceiveCallBack);

					return mLeftEventHandler;
				}
				case SIDETYPE.SD_RIGHT:
				{
					if (mRightEventHandler == null)
						mRightEventHandler = new MassTools.MassToolDataReadyEventHandler(RightDataReceiveCallBack);

					return mRightEventHandler;
				}
				default:
                    return null;
			}
		}

		public void ToolDataReceiveCallBack(object sender, MassTools.MassToolEventArgs e)
		{
			m_dValue = e.mValue;

            if (EventDataReadyEvent != null)
			    EventDataReadyEvent(this, new MassTools.MassToolEventArgs(m_dValue));
		}

		/// <summary>
		/// A side that has not reported yet still holds 0, so for x*y a first x reading of 4
		/// publishes 4*0 = 0 until y arrives.
		/// </summary>
		public void LeftDataReceiveCallBack(object sender, MassTools.MassToolEventArgs e)
		{
			m_dLeft = e.mValue;
			CalResult();

            if (EventDataReadyEvent != null)
			    EventDataReadyEvent(this, new MassTools.MassToolEventArgs(m_dValue));
		}

		public void RightDataReceiveCallBack(object sender, MassTools.MassToolEventArgs e)
		{
			m_dRight = e.mValue;
			CalResult();

            if(EventDataReadyEvent != null)
			    EventDataReadyEvent(this, new MassTools.MassToolEventArgs(m_dValue));
		}

		public OPTYPE mOPType
		{
			get { return opType; }
			set { opType = value; }
		}

		public void SetOPType(char c)
		{
			switch (c)
			{
				case '+': opType = OPTYPE.OP_ADD; break;
				case '-': opType = OPTYPE.OP_SUB; break;
				case '*': opType = OPTYPE.OP_MUL; break;
				case '/': opType = OPTYPE.OP_DIV; break;
				default: opType = OPTYPE.OP_NONE; break;
			}
		}

		public string mPositiveTag
		{
			get { return m_posTag; }
			set { m_posTag = value; }
		}

		public string mNegativeTag
		{
			get { return m_negTag; }
			set { m_negTag = value; }
		}

		public double mValue
		{
			get { return m_dValue; }
		}

		public double mLeftValue
		{
			get { return m_dLeft; }
			// Setting a side recomputes at once, which is how MergeEvents folds constant operands.
			set { m_dLeft = value; CalResult(); }
		}

		public double mRightValue
		{
			get { return m_dRight; }
			set { m_dRight = value; CalResult(); }
		}

		public bool IsValue()
		{
			// True when no listener was ever created, which holds for constant nodes and for a
			// merge of two constants.
			if (mToolEventHandler == null && mLeftEventHandler == null && mRightEventHandler == null)
				return true;
			else
				return false;
		}
		
		private void CalResult()
		{
			// OP_NONE leaves the value unchanged; division uses double arithmetic, so a zero
			// divisor gives infinity or NaN rather than an exception.
			switch (opType)
			{
				case OPTYPE.OP_ADD: m_dValue = m_dLeft + m_dRight; break;
				case OPTYPE.OP_SUB: m_dValue = m_dLeft - m_dRight; break;
				case OPTYPE.OP_MUL: m_dValue = m_dLeft * m_dRight; break;
				case OPTYPE.OP_DIV: m_dValue = m_dLeft / m_dRight; break;
			}
		}

		public static string CreateKey(EventExpr left, EventExpr right, char type)
		{
			// Joins the tags with the operator, e.g. "x", "y" and '*' give "x*y"; ExprParser looks
			// nodes up by this key to reuse a subexpression.
			return left.mPositiveTag + type + right.mPositiveTag;
		}

		public static EventExpr MergeEvents(EventExpr left, EventExpr right, char type)
		{
			EventExpr ret = new EventExpr();

			// The operator is set before the sides are assigned, because the side setters compute
			// with it; for 2*3 the node ends with value 6 and, having no listener, counts as a
			// constant itself.
			ret.SetOPType(type);
			ret.mPositiveTag = CreateKey(left, right, type);

			if (left.IsValue())
				ret.mLeftValue = left.mValue;
			else
				left.AddSubscriber(ret.GetListener(SIDETYPE.SD_LEFT));

			if (right.IsValue())
				ret.mRightValue = right.mValue;
			else
				right.AddSubscriber(ret.GetListener(SIDETYPE.SD_RIGHT));

			return ret;
		}

		public static EventExpr BuildEventExpr(string expr,
			Hashtable tbtool, Hashtable tbevents)
		{
			// build equations
			ExprParser ep = new ExprParser(expr, tbtool);
			ep.SetEventTable(tbevents);
			return ep.Parse();
		}
	}
}
