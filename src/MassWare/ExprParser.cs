/*
 * Parses an arithmetic expression over tool names and numbers into an EventExpr tree by recursive
 * descent. Expression handles + and -, Term handles * and /, and Factor handles numbers, names and
 * parentheses, so * binds tighter and equal operators group left to right. Next keeps one
 * lookahead character in m_ch and the index of the next unread character in n_pos, and each
 * parsing method expects m_type to hold the current token. The event table is shared and filled as
 * nodes are made, so known names and subexpressions are reused.
 */
using System;
using System.Collections;

using MassTools;

namespace MassWare
{
    class ExprParser
    {
        private enum TOKENTYPE { VARIABLE, NUMBER, ADD, SUB, MUL, DIV, LPAR, RPAR, JUNK };
        /// <summary>
        /// Maps each operator or parenthesis character to its token type; it is filled in the
        /// constructor.
        /// </summary>
        private Hashtable tbToken = new Hashtable();
        private Hashtable tbTools;
 
        private Hashtable tbEvents;

        private string m_expr;
        private string m_tok;
        private char m_ch;

        TOKENTYPE m_type;
        private int n_pos;
        private double m_value;



        public ExprParser(string str, Hashtable tb)
        {
            m_expr = str;
            n_pos = 0;
            tbTools = tb;

            tbToken.Add("+", TOKENTYPE.ADD);
            tbToken.Add("-", TOKENTYPE.SUB);
            tbToken.Add("*", TOKENTYPE.MUL);
            tbToken.Add("/", TOKENTYPE.DIV);
            tbToken.Add("(", TOKENTYPE.LPAR);
            tbToken.Add(")", TOKENTYPE.RPAR);
        }

        public void SetEventTable(Hashtable tb)
        {
            tbEvents = tb;
        }

        public EventExpr Parse()
        {
            // Reads the first token, since every parsing method starts from the current one.
            m_type = Next();
            EventExpr ret = Expression();

            // the whole input must be one expression: only its end, read as "\0", may follow
            if (m_type != TOKENTYPE.JUNK || m_tok != "\0")
                throw new System.Exception("expr error: unexpected '" + m_tok + "'.");
            return ret;
        }

        private TOKENTYPE Next()
        {
            // On the first call the lookahead character is primed; an empty string gives the end
            // marker (char)0 at once.
            if (n_pos == 0)
                m_ch = m_expr.Length > 0 ? m_expr[n_pos++] : (char)0;

            stripWhite();
            m_tok = "";
            // The first character is saved because m_ch moves past the token; the token type is
            // decided from it below.
            char ch = m_ch;
            if ((m_ch >= 'A' && m_ch <= 'Z') || (m_ch >= 'a' && m_ch <= 'z'))
            {
                do
                {
                    m_tok += m_ch;

                    if (n_pos < m_expr.Length)
                        m_ch = m_expr[n_pos++];
                    else
                    {
                        m_ch = (char)0;
                        break;
                    }
                } while ((m_ch >= 'A' && m_ch <= 'Z')
                        || (m_ch >= 'a' && m_ch <= 'z')
                        || (m_ch >= '0' && m_ch <= '9'));
            }
            else if ((m_ch >= '0' && m_ch <= '9') || m_ch == '.')
            {
                // A number is any run of digits and dots, so "1.2.3" is read as one token and
                // double.Parse then throws a FormatException.
                do
                {
                    m_tok += m_ch;

                    if (n_pos < m_expr.Length)
                        m_ch = m_expr[n_pos++];
                    else
                    {
                        m_ch = (char)0;
                        break;
                    }
                } while ((m_ch >= '0' && m_ch <= '9') || m_ch == '.');
            }
            else
            {
                // Any other character, the end marker included, forms a one-character token.
                m_tok += m_ch;

                if (n_pos < m_expr.Length)
                    m_ch = m_expr[n_pos++];
                else
                    m_ch = (char)0;
            }

            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
            {
                if (tbToken.ContainsKey(m_tok))
                    return (TOKENTYPE)tbToken[m_tok];
                else
                    return TOKENTYPE.VARIABLE;
            }
            else if ((ch >= '0' && ch <= '9') || ch == '.')
            {
                // Invariant culture makes the dot the decimal separator whatever the machine's
                // settings.
                m_value = double.Parse(m_tok, System.Globalization.CultureInfo.InvariantCulture);
                return TOKENTYPE.NUMBER;
            }
            else
            {
                if (tbToken.ContainsKey(m_tok))
                    return (TOKENTYPE)tbToken[m_tok];
                else
                {
                    // Unknown characters and the end of input, whose token is "\0", come out as
                    // JUNK; Parse accepts only the latter at the end.
                    return TOKENTYPE.JUNK;
                }
            }
        }

        private void stripWhite()
        {
            // Skips spaces, tabs and line breaks; at the end of the string m_ch becomes (char)0,
            // which stops the loop.
            while (m_ch == ' ' || m_ch == '\t'
                   || m_ch == '\r' || m_ch == '\n')
            {
                if (n_pos < m_expr.Length)
                    m_ch = m_expr[n_pos++];
                else
                    m_ch = (char)0;
            }
        }

        private EventExpr Expression()
        {
            EventExpr ret = Term();
            EventExpr tmp;

            while (m_type == TOKENTYPE.ADD || m_type == TOKENTYPE.SUB)
            {
                // The operator is taken before Next replaces m_tok.
                char ch = m_tok[0];
                m_type = Next();
                tmp = Term();

                // If a node with this key exists, e.g. "x+y" from an earlier expression, it is
                // reused and the freshly parsed right operand is dropped; otherwise the merged
                // node is stored under the key.
                string key = EventExpr.CreateKey(ret, tmp, ch);

                if (tbEvents.ContainsKey(key))
                    ret = (EventExpr)tbEvents[key];
                else
                {
                    ret = EventExpr.MergeEvents(ret, tmp, ch);
                    tbEvents.Add(key, ret);
                }
            }

            return ret;
        }

        private EventExpr Term()
        {
            EventExpr ret = Factor();
            EventExpr tmp;

            // Works as in Expression, so in "a+b*c" the node b*c is merged before the addition.
            while (m_type == TOKENTYPE.MUL || m_type == TOKENTYPE.DIV)
            {
                char ch = m_tok[0];
                m_type = Next();
                tmp = Factor();

                string key = EventExpr.CreateKey(ret, tmp, ch);

                if (tbEvents.ContainsKey(key))
                    ret = (EventExpr)tbEvents[key];
                else
                {
                    ret = EventExpr.MergeEvents(ret, tmp, ch);
                    tbEvents.Add(key, ret);
                }
            }

            return ret;
        }

        private EventExpr Factor()
        {
            EventExpr ret;

            switch (m_type)
            {
                case TOKENTYPE.LPAR:
                    {
                        m_type = Next();
                        ret = Expression();

                        // The closing parenthesis is only checked here; the Next call after the
                        // switch consumes it.
                        if (m_type != TOKENTYPE.RPAR)
                            throw new System.Exception("expr error: ')' expected.");
                    } break;
                case TOKENTYPE.NUMBER:
                    {
                        ret = new EventExpr(m_value);
                    } break;
                case TOKENTYPE.VARIABLE:
                    {
                        // A name already in the event table reuses that node; otherwise it must
                        // name a tool, and a new leaf, which subscribes to the tool, is stored
                        // under the name.
                        if (!tbEvents.ContainsKey(m_tok))
                        {
                            if (!tbTools.ContainsKey(m_tok))
                                throw new System.Exception("the measurement tool: " + m_tok + " is not defined");
                            else
                            {
                                ret = new EventExpr((MassWare.MassToolReflectObject)tbTools[m_tok], m_tok);
                                tbEvents.Add(ret.mPositiveTag, ret);
                            }
                        }
                        else
                            ret = (EventExpr)tbEvents[m_tok];
                    } break;
                default:
                    {
                        throw new System.Exception("expr error: NUM, VARIABLE, '(' expected.");
                    }
            }
            // Each successful case moves on to the token after the factor.
            m_type = Next();
            return ret;
        }
    }
}
