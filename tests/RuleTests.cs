/*
 * Checks the rule engine and its packet formats. An arithmetic parser builds EventExpr trees over
 * named tools and events. Comparison and boolean nodes recompute and notify their subscribers when
 * a value is pushed into a leaf through ToolDataReceiveCallBack. The packet tests round-trip
 * masslet, sync request and sync reply bytes, then cut or lengthen the bytes to check that the
 * readers throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MassTools;
using MassTools.NetworkAwareness.AvailableBW;
using MassWare;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Parses with no tools and no events defined, so only literals are valid and any name fails,
    /// then returns the computed value.
    /// </summary>
    static double Eval(string expr)
    {
        return EventExpr.BuildEventExpr(expr, new Hashtable(), new Hashtable()).mValue;
    }

    [Fact]
    public void ExprParserHonoursPrecedenceAndParentheses()
    {
        Assert.Equal(14, Eval("2 + 3 * 4"));
        Assert.Equal(20, Eval("(2 + 3) * 4"));
        // Subtraction groups left to right: (10 - 4) - 3 = 3, not 10 - (4 - 3) = 9.
        Assert.Equal(3, Eval("10 - 4 - 3"));
        Assert.Equal(1, Eval("8 / 4 - 1"));
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // Under a culture whose decimal separator is a comma, "1.5" must still parse as one and a
        // half. The previous culture is restored even if the assertion fails.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(3, Eval("1.5 * 2")); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }

        // A tool's readings flow through the expression built on it.
        var tools = new Hashtable();
        var events = new Hashtable();
        // The tool entry pairs an AvailableBW instance with its type and the name of its subscribe
        // method, and is keyed "bw" so the expression can name it.
        var bw = new MassWare.MassWare.MassToolReflectObject();
        bw.type = typeof(AvailableBW);
        bw.obj = new AvailableBW();
        bw.outfunc = "AddSubscriber";
        tools.Add("bw", bw);
        var expr = EventExpr.BuildEventExpr("bw * 2 + 1", tools, events);
        ((EventExpr)events["bw"]).ToolDataReceiveCallBack(null, new MassToolEventArgs(3));
        Assert.Equal(7, expr.mValue);
    }

    [Fact]
    public void ExprParserRejectsMalformedExpressions()
    {
        // Each malformed input throws a plain Exception whose message names the problem: a missing
        // ')', an unknown name, an operand missing after '+', a stray ')', and two numbers with no
        // operator between them.
        Assert.Contains("')' expected", Assert.Throws<Exception>(() => Eval("(2 + 3")).Message);
        Assert.Contains("not defined", Assert.Throws<Exception>(() => Eval("cpu + 1")).Message);
        Assert.Contains("expected", Assert.Throws<Exception>(() => Eval("2 + * 3")).Message);
        Assert.Contains("unexpected ')'", Assert.Throws<Exception>(() => Eval("(2 + 3))")).Message);
        Assert.Contains("unexpected '4'", Assert.Throws<Exception>(() => Eval("3 4")).Message);
    }

    [Fact]
    public void EventCompComparesAndNotifiesOnlyWhileItHolds()
    {
        // Compares two constant expressions with the named operator and reads the boolean result.
        Func<double, string, double, bool> cmp = (l, op, r) => EventComp.MergeEvents(new EventExpr(l), new EventExpr(r), op).mValue;
        Assert.True(cmp(3, "GT", 2));
        Assert.False(cmp(2, "GT", 2));
        Assert.True(cmp(2, "GE", 2));
        Assert.True(cmp(2, "EQ", 2));
        Assert.False(cmp(2, "EQ", 3));
        Assert.True(cmp(1, "LT", 2));
        Assert.False(cmp(2, "LT", 2));
        Assert.True(cmp(2, "LE", 2));

        var src = new EventExpr();
        // src is prepared with GetListener before values are pushed into it.
        src.GetListener(EventExpr.SIDETYPE.SD_SOLO);
        var c = EventComp.MergeEvents(src, new EventExpr(10), "GT");
        int fired = 0;
        c.AddSubscriber((s, e) => fired++);
        // 12 > 10 notifies once. 8 makes the comparison false, which clears mValue but fires no
        // subscriber.
        src.ToolDataReceiveCallBack(null, new MassToolEventArgs(12));
        Assert.Equal(1, fired);
        src.ToolDataReceiveCallBack(null, new MassToolEventArgs(8));
        Assert.Equal(1, fired);
        Assert.False(c.mValue);
    }

    [Fact]
    public void EventBoolAndWaitsForBothSidesOrForEither()
    {
        var x = new EventExpr();
        var y = new EventExpr();
        x.GetListener(EventExpr.SIDETYPE.SD_SOLO);
        y.GetListener(EventExpr.SIDETYPE.SD_SOLO);
        var a = EventComp.MergeEvents(x, new EventExpr(10), "GT");
        var b = EventComp.MergeEvents(y, new EventExpr(5), "LT");
        int ands = 0, ors = 0;
        // Both combinators share the same two comparisons, so each push into x or y reaches both
        // of them.
        EventBool.MergeEvents(a, b, "AND").AddSubscriber((s, e) => ands++);
        EventBool.MergeEvents(a, b, "OR").AddSubscriber((s, e) => ors++);

        // With x = 12 only a holds, so OR fires and AND waits. With y = 3 both hold, so AND fires
        // once and OR fires a second time.
        x.ToolDataReceiveCallBack(null, new MassToolEventArgs(12));
        Assert.Equal(0, ands);
        Assert.Equal(1, ors);
        y.ToolDataReceiveCallBack(null, new MassToolEventArgs(3));
        Assert.Equal(1, ands);
        Assert.Equal(2, ors);
    }

    /// <summary>
    /// Copies min(n, length) bytes into a new array of length n, so shrinking drops the tail and
    /// growing pads with zeros; a 5-byte array resized to 6 gains one trailing 0.
    /// </summary>
    static byte[] Resize(byte[] b, int n)
    {
        var r = new byte[n];
        Array.Copy(b, r, Math.Min(n, b.Length));
        return r;
    }

    [Fact]
    public void PacketReadersRejectTruncatedAndOverLongPackets()
    {
        var m = MassWareTests.DisplayFromSocket(false);
        byte[] mb = m.ToByteArray();
        var back = new MassWare.MassWare.MassletReflectObject();
        back.FromByteArray(mb);
        Assert.Equal("GetSubscriber", ((MassWare.MassWare.Connector)back.tbInput["Socket"]).func);
        // A packet one byte short must fail with an ArgumentException or a subclass of it.
        Assert.ThrowsAny<ArgumentException>(() => back.FromByteArray(Resize(mb, mb.Length - 1)));
        byte[] longName = (byte[])mb.Clone();
        // The value 1000, written over the first four bytes in the machine's byte order, must be
        // rejected with ArgumentException.
        BitConverter.GetBytes(1000).CopyTo(longName, 0);
        Assert.Throws<ArgumentException>(() => back.FromByteArray(longName));

        var req = new SyncRequest();
        req.Add(3, new List<MassWare.MassWare.MassletReflectObject> { m }, Actuator.SYNCTYPE.Async);
        byte[] rb = req.ToByteArray();
        var pair = SyncRequest.FromByteArray(rb).mPacket[0];
        Assert.Equal(3, pair.m_idProActuator);
        Assert.Equal(m.name, pair.m_CompntList[0].name);
        // Both a missing last byte and one extra trailing zero must make the reader throw, so the
        // length has to match exactly.
        Assert.ThrowsAny<Exception>(() => SyncRequest.FromByteArray(Resize(rb, rb.Length - 1)));
        Assert.ThrowsAny<Exception>(() => SyncRequest.FromByteArray(Resize(rb, rb.Length + 1)));

        var reply = new SyncReply();
        reply.Add(3, 0);
        byte[] pb = reply.ToByteArray();
        Assert.Equal(3, SyncReply.FromByteArray(pb).mPacket[0].m_idProActuator);
        Assert.ThrowsAny<Exception>(() => SyncReply.FromByteArray(Resize(pb, pb.Length - 1)));
        Assert.ThrowsAny<Exception>(() => SyncReply.FromByteArray(Resize(pb, pb.Length + 1)));
    }
}
