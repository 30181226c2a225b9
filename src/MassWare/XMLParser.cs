/*
 * Reads a DecisionEngine XML configuration with a forward-only reader, in a fixed order:
 * InformationServer, MassTools, Masslets, Rules. SetArch must run before Start, because parsed
 * tools and masslets go straight into the architecture's tables and every rule is passed to
 * Architecture.AddActuator. Tools and masslets are created by reflection, and each param element
 * calls a setter method on the new instance. Rule conditions become EventBC trees, and identical
 * subexpressions share one object through m_tbEvents. Virtual masslets are kept only in the parser
 * and are used to resolve reActive actuator wiring.
 */
using System;
using static MassWare.MassWare;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace MassWare
{
	/// <summary>
	/// 解析XML文件
	/// </summary>
	internal class XMLParser
	{
		/// <summary>
		/// Prefixed to a vtype to form a type name; for example, "Int32" becomes "System.Int32" for
		/// Type.GetType.
		/// </summary>
		public const string strTypeHeader = "System.";

		private string m_strXmlFile;
		private string m_path;
		
		private Hashtable m_tbMasstools;
		private Hashtable m_tbProMasslets;
		private Hashtable m_tbReMasslets;
		private Architecture m_arch;

		/// <summary>
		/// Maps an expression key to its built expression for the life of the parser, so a repeated
		/// condition returns the existing object. Dispose clears it.
		/// </summary>
		private Hashtable m_tbEvents;
		/// <summary>
		/// Virtual masslets, keyed by alias, are resolved by reActive actuators in SetArch and
		/// SetParam.
		/// </summary>
		private Hashtable m_tbVMasslets;

		XmlTextReader m_xReader;
		
		public XMLParser()
		{
			// Uses the directory of the executing assembly's first module as the base for any file
			// name that has no backslash.
			string  path = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
			//initialize the field of parse object
			m_path = System.IO.Path.GetDirectoryName(path) + "\\";
			m_strXmlFile = m_path + "dc.xml";

			m_tbEvents = new Hashtable();
			m_tbVMasslets =new Hashtable();
		}

		public XMLParser(string strfile)
		{
			string path = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
			//initialize the field of parse object
			m_path = System.IO.Path.GetDirectoryName(path) + "\\";
			// Only a backslash counts as a path separator. For example, "rules.xml" becomes m_path
			// + "rules.xml".
			if (strfile.IndexOf('\\') == -1)//no '\\' in path
				m_strXmlFile = m_path + strfile;
			else
				m_strXmlFile = strfile;

			m_tbEvents = new Hashtable();
			m_tbVMasslets = new Hashtable();
		}

		public void Dispose()
		{
			this.m_tbEvents.Clear();
			this.m_tbVMasslets.Clear();
		}

		public Architecture mArchitecture
		{
			get{	return m_arch;	}
			set{m_arch = value;}
		}

		/// <summary>
		/// Shares the architecture's tables by reference, so parsed entries land directly in the
		/// architecture. Without this call, Add on the null tables throws.
		/// </summary>
		public void SetArch(Architecture arch)
		{
			m_arch = arch;
			m_tbMasstools = arch.mMassTools;
			m_tbProMasslets = arch.mProMasslets;
			m_tbReMasslets = arch.mReMasslets;
		}

		
		/// <summary>
		/// The path is used exactly as given, without joining it to the assembly directory.
		/// </summary>
		public void SetXmlFile(string strfile)
		{
			m_strXmlFile = strfile;
		}

		/// <summary>
		/// open xml file and invode parse method
		/// </summary>
		public void Start()
		{
			m_xReader = new XmlTextReader(m_strXmlFile);
			// Ignoring whitespace keeps the reader on elements, which the Name checks rely on. A
			// null resolver stops external resources from being fetched.
			m_xReader.WhitespaceHandling = WhitespaceHandling.None;
			m_xReader.XmlResolver = null;

			try
			{
				Parse();
			}
			finally
			{
				// The reader is closed even when parsing throws.
				m_xReader.Close();
			}
		}





		/// <summary>
		/// 解析XML文件
		/// </summary>
		/// <returns></returns>
		public bool Parse()
		{
			//检查xml格式是否正确
			if (m_xReader.MoveToContent() == XmlNodeType.Element)
				m_xReader.ReadStartElement("DecisionEngine");

			//解析 InformationServer
			if (!ParseInformationServer())
				return false;

			//解析 masstool
			if (!ParseMassTools())
				return false;

			//解析 masslet
			if (!ParseMasslets())
				return false;

			//解析 规则
			if (!ParseRules())
				return false;
			
			// Closes the DecisionEngine root. It is reached only when every section returned true;
			// a section whose element name doesn't match is left unread and counts as success.
			m_xReader.ReadEndElement();

			return true;
		}


		public bool ParseInformationServer()
		{
			if (m_xReader.MoveToContent() == XmlNodeType.Element)
				m_xReader.ReadStartElement("InformationServer");

			// The ip and port elements are required in this order, because ReadStartElement throws
			// when it finds a different name.
			m_xReader.ReadStartElement("ip");
			string strIP = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();

			m_xReader.ReadStartElement("port");
			int port = m_xReader.ReadContentAsInt();
			m_xReader.ReadEndElement();

			m_xReader.ReadEndElement();

			return true;
		}


		/// <summary>
		/// 解析masstool
		/// </summary>
		/// <returns></returns>
		public bool ParseMassTools()
		{
			//解析 MassTools

			if (m_xReader.MoveToContent() != XmlNodeType.Element)
				return false;

			if (m_xReader.Name != "MassTools")
				return true;

			if (!m_xReader.ReadToDescendant("component"))
			{
				// A section with no component is skipped whole, including its end tag.
				m_xReader.Skip();				
				return true;
			}

			do
			{
				if (!ParseSingleMassTool())
					return false;

			} while (m_xReader.ReadToNextSibling("component"));
			
			// After the last component the reader sits on the section's end tag, and Skip moves
			// past it.
			m_xReader.Skip();

			return true;
		}
		
		public bool ParseSingleMassTool()
		{
			m_xReader.ReadStartElement("component");

			MassToolReflectObject mto = new MassToolReflectObject();
			Assembly asb = null;

			// With a file, the type is loaded from that assembly; without one, name is used as a
			// COM ProgID further down.
			if (m_xReader.Name == "file")
			{
				m_xReader.ReadStartElement("file");
				string file = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				//直接解析dll文件
				if (file.IndexOf('\\') == -1)//no '\\' in path
					asb = Assembly.LoadFrom(m_path + file);
				else
					asb = Assembly.LoadFrom(file);
			}

			m_xReader.ReadStartElement("name");
			string name = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();
			mto.name = name;

			m_xReader.ReadStartElement("vtype");
			string vtype = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();

			// When no SubFun is given, outfunc defaults to "AddSubscriber".
			if (m_xReader.Name == "SubFun")
			{
				m_xReader.ReadStartElement("SubFun");
				mto.outfunc = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();
			}
			else
				mto.outfunc = "AddSubscriber";

			m_xReader.ReadStartElement("alias");
			string alias = m_xReader.ReadString().Trim();

			if (asb == null)
			{
				// The instance must exist before the param loop, because each param invokes a
				// method on it.
				mto.type = Type.GetTypeFromProgID(name);
				mto.obj = Activator.CreateInstance(mto.type);
			}
			else
			{
				mto.type = asb.GetType(name);
				mto.obj = asb.CreateInstance(name);
			}

			// Each param calls the method named by its name element with the value converted to
			// System.<vtype>. For example, name SetPort, vtype Int32 and value "80" invoke
			// SetPort(80).
			while (m_xReader.ReadToNextSibling("param"))
			{
				m_xReader.ReadToDescendant("name");

				//name
				m_xReader.ReadStartElement("name");
				name = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				//vtype
				m_xReader.ReadStartElement("vtype");
				vtype = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				//value
				m_xReader.ReadStartElement("value");
				string value = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				Type t = Type.GetType(strTypeHeader+vtype);
				object[] param = new object[1];
				param[0] = Convert.ChangeType(value, t);

				System.Reflection.MethodInfo method = mto.type.GetMethod(name);
				method.Invoke(mto.obj, param);
			}

			// Hashtable.Add throws if the alias is already registered.
			m_tbMasstools.Add(alias, mto);
			
			return true;
		}


		/// <summary>
		/// 解析Masslets
		/// </summary>
		/// <returns></returns>
		public bool ParseMasslets()
		{
			//解析 Masslets

			if (m_xReader.MoveToContent() != XmlNodeType.Element)
				return false;

			if (m_xReader.Name != "Masslets")
				return true;

			if (!m_xReader.ReadToDescendant("component"))
			{
				m_xReader.Skip();
				return true;
			}

			do
			{
				if (!ParseSingleMasslet())
					return false;

			} while (m_xReader.ReadToNextSibling("component"));

			m_xReader.Skip();

			return true;
		}


		public bool ParseSingleMasslet()
		{	
			m_xReader.ReadStartElement("component");

			string file="";
			if (m_xReader.Name == "file")
			{
				m_xReader.ReadStartElement("file");
				file = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();
			}


			m_xReader.ReadStartElement("name");
			string name = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();

			m_xReader.ReadStartElement("atype");
			string strType = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();

			m_xReader.ReadStartElement("alias");
			string alias = m_xReader.ReadString().Trim();

			MassletReflectObject lrfob = new MassletReflectObject();
			lrfob.name = name;

			// Only proActive and reActive masslets are loaded and instantiated. Virtual ones
			// record just their name and params.
			if ("proActive" == strType || "reActive" == strType) //if there are parameter
			{
				if (file.IndexOf('\\') == -1)//no '\\' in path
					lrfob.asb = Assembly.LoadFrom(m_path + file);
				else
					lrfob.asb = Assembly.LoadFrom(file);

				lrfob.type = lrfob.asb.GetType(name);
				lrfob.obj = lrfob.asb.CreateInstance(name);
			}
			// Every param is recorded with its type and its value, which is empty when none was
			// given. ParseArchParam later looks these up by name.
			lrfob.tbparam= new Hashtable();

			while (m_xReader.ReadToNextSibling("param"))
			{
				m_xReader.ReadToDescendant("name");

				//name
				m_xReader.ReadStartElement("name");
				name = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				ParamObject prfob = new ParamObject();

				//vtype
				m_xReader.ReadStartElement("vtype");
				prfob.type = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				prfob.value = "";
				//value
				if (m_xReader.Name=="value" && ("proActive" == strType || "reActive" == strType))
				{
					m_xReader.ReadStartElement("value");
					prfob.value = m_xReader.ReadString().Trim();
					m_xReader.ReadEndElement();

					Type t = Type.GetType(strTypeHeader+prfob.type);
					object[] param = new object[1];
					param[0] = Convert.ChangeType(prfob.value, t);

					System.Reflection.MethodInfo method = lrfob.type.GetMethod(name);
					method.Invoke(lrfob.obj, param);
				}

				lrfob.tbparam.Add(name, prfob);
			}


			// reActive masslets are keyed by their type name, not by alias. Any other atype value
			// is parsed but stored nowhere.
			if ("proActive" == strType)
				m_tbProMasslets.Add(alias, lrfob);
			else if ("reActive" == strType)
				m_tbReMasslets.Add(lrfob.name, lrfob);
			else if ("virtual" == strType)
				m_tbVMasslets.Add(alias, lrfob);

			return true;
		}
	


		/// <summary>
		/// 解析规则
		/// </summary>
		/// <returns></returns>
		public bool ParseRules()
		{
			if (m_xReader.MoveToContent() != XmlNodeType.Element)
				return false;

			if (m_xReader.Name != "Rules")
				return true;

			if(!m_xReader.ReadToDescendant("rule"))
			{
				m_xReader.Skip();
				return true;
			}

			do
			{
				if (!ParseSingleRule())
					return false;

			} while (m_xReader.ReadToNextSibling("rule"));

			m_xReader.Skip();
			
			return true;
		}

		public bool ParseSingleRule()
		{
			// A rule has one condition and a required first Actuator; a second Actuator is
			// optional, and reAct stays null without it.
			m_xReader.ReadStartElement("rule");
			
			EventBC exp = ParseCondition();

			Actuator proAct, reAct = null;
			proAct = ParseActuator();
			if (m_xReader.Name == "Actuator")
				reAct = ParseActuator();

			m_arch.AddActuator(exp, proAct, reAct);

			return true;
		}

		public EventBC ParseCondition()
		{
			m_xReader.ReadStartElement("condition");
			EventBC exp = ParseOperation();
			m_xReader.ReadEndElement();

			return exp;
		}

		/// <summary>
		/// Works recursively. Each side is either a nested operation or an expr leaf. AND and OR
		/// combine the two subtrees, and any other otype compares the two leaf expressions. A side
		/// that isn't used stays a fresh empty object.
		/// </summary>
		public EventBC ParseOperation()
		{
			m_xReader.ReadStartElement("operation");

			string operation, expr, key;
			EventBC exp = new EventBC();
			EventBC exp1 = new EventBC();
			EventBC exp2 = new EventBC();
			EventExpr eve = new EventExpr();
			EventExpr eve1 = new EventExpr();

			m_xReader.ReadStartElement("otype");
			// Upper-casing makes otype case-insensitive; for example, "and" matches "AND".
			operation = m_xReader.ReadString().Trim().ToUpper();
			m_xReader.ReadEndElement();

			m_xReader.ReadStartElement("lhs");

			// MoveToContent moves the reader onto the side's child element so that its Name can be
			// tested.
			m_xReader.MoveToContent();

			if ("operation" == m_xReader.Name)
			{
				exp1 = ParseOperation();
			}
			else if ("expr" == m_xReader.Name)
			{
				m_xReader.ReadStartElement("expr");
				expr = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				eve = EventExpr.BuildEventExpr(expr, m_tbMasstools, m_tbEvents);				
			}

			m_xReader.ReadEndElement();

			m_xReader.ReadStartElement("rhs");

			m_xReader.MoveToContent();
			if ("operation" == m_xReader.Name)
			{
				exp2 = ParseOperation();
			}
			else if ("expr" == m_xReader.Name)
			{
				m_xReader.ReadStartElement("expr");
				expr = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				eve1 = EventExpr.BuildEventExpr(expr, m_tbMasstools, m_tbEvents);
			}			

			m_xReader.ReadEndElement();
			// The first call closes rhs and the second closes operation.
			m_xReader.ReadEndElement();

			if ("AND" == operation || "OR" == operation)
			{
				key = EventBool.CreateKey(exp1, exp2, operation);

				// The XML has already been consumed at this point, so returning a cached
				// expression leaves the reader correctly positioned.
				if (m_tbEvents.ContainsKey(key)) //如果已经存在相同的表达式直接返回find表达式
					return (EventBool)m_tbEvents[key];

				exp = EventBool.MergeEvents(exp1, exp2, operation);
				m_tbEvents.Add(key, exp);
			}
			else
			{
				key = EventComp.CreateKey(eve, eve1, operation);

				if (m_tbEvents.ContainsKey(key))
					return (EventComp)m_tbEvents[key];

				exp = EventComp.MergeEvents(eve, eve1, operation);
				m_tbEvents.Add(key, exp);
			}

			return exp;
		}

		/// <summary>
		/// Reads atype (proActive becomes 0 and reActive becomes 1; anything else throws), then
		/// method, then an optional SetParam and an optional SetArch, in that document order.
		/// </summary>
		public Actuator ParseActuator()
		{
			m_xReader.ReadStartElement("Actuator");
			Actuator act = new Actuator();
			
			m_xReader.ReadStartElement("atype");
			string strType = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();

			int type;
			if ("proActive" == strType)
				type = 0;
			else if ("reActive" == strType)
				type = 1;
			else
				throw new Exception("no such architecture type!");

			m_xReader.ReadStartElement("method");
			string method = m_xReader.ReadString().Trim();
			m_xReader.ReadEndElement();
			act.SetSyncType(method);

			string setParam="";
			if (m_xReader.Name == "SetParam")
			{
				m_xReader.ReadStartElement("SetParam");
				setParam = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();
			}

			// SetArch is applied before SetParam because ParseArchParam updates only masslets that
			// ParseArchString has already put in the actuator's list.
			if (m_xReader.Name == "SetArch")
			{
				m_xReader.ReadStartElement("SetArch");
				string setArch = m_xReader.ReadString().Trim();
				m_xReader.ReadEndElement();

				// proActive actuators resolve aliases among proActive masslets, and reActive
				// actuators among virtual masslets.
				if (0 == type)
					ParseArchString(setArch, act, m_tbProMasslets);
				else
					ParseArchString(setArch, act, m_tbVMasslets);
			}

			if (setParam.Trim(new char[] {'\r', '\n', ' ', '\t'}).Length > 0)
			{
				if (0 == type)
					ParseArchParam(setParam, act, m_tbProMasslets);
				else
					ParseArchParam(setParam, act, m_tbVMasslets);
			}

			m_xReader.ReadEndElement();

			return act;
		}


		

		/// <summary>
		/// ParseActuator的助手函数
		/// 解析“SetArch”内数组
		/// </summary>
		private static void ParseArchString(string arch, Actuator act, Hashtable tb)
		{
			// Changes the actuator's own list in place. Statements are separated by ';'. A lone
			// "alias.Func" marks a start, and "a.iface[.func]->b.iface[.func]" connects two
			// masslets.
			List<MassletReflectObject> masslets = act.mActuator;
			string[] strs = arch.Split(new char[] {';'});//获得各个连接表达式	
			char[] ch1 ={'.'};
			// Splitting on both '-' and '>' leaves an empty middle element, so the right side is
			// at index 2. For example, "a.x->b.y" becomes ["a.x", "", "b.y"].
			char[] ch2 ={'-','>'};

			List<string> starts = new List<string>(); //记录所有start的masslets
			List<string> ends = new List<string>(); //记录对应的终结masslets

			foreach (string s in strs)//s=a_start.status->b.sData
			{
				//去头去尾除去空格、回车
				string temp = s.Trim(new char[] {'\r', '\n', ' ', '\t'});
				if (temp.Length > 0)
				{
					string[] strrs = temp.Split(ch2);//s=a_start.status->b.sData

					if (strrs.Length == 1) //strrs = "alarm.Start"
					{						
						string[] aliasAndFunc = strrs[0].Split(ch1);
						starts.Add(((MassletReflectObject)tb[aliasAndFunc[0].Trim()]).name);
						ends.Add(aliasAndFunc[1].Trim());
					}
					else
					{
						string[] lhs = strrs[0].Split(ch1);//lhs = b_room.status
						string[] rhs = strrs[2].Split(ch1);//rhs = a_alarm.sData更详细的内容

						int lpos = -1, rpos = -1;
						MassletReflectObject lmro = new MassletReflectObject();
						MassletReflectObject rmro = new MassletReflectObject();
						Connector lc = new Connector();
						Connector rc = new Connector();

						// A side without a dot is treated as a bare name. It is used only as a
						// table key and is never added to the list.
						if (lhs.Length > 1)
						{
							if (!tb.ContainsKey(lhs[0].Trim()))
								throw new Exception("archtecture contains an undefined masslet");
					
							lmro = (MassletReflectObject)tb[lhs[0].Trim()];
							//是否已经添加过
							for (int i = 0; i<masslets.Count; ++i)
							{
								if (masslets[i].name == lmro.name)
								{
									lpos = i;
									break;
								}
							}
							// An entry already in the list is reused, so repeated connections
							// build up on one object; otherwise InitializeObj gives it empty
							// tables.
							if (lpos!=-1)
								lmro = masslets[lpos];
							else
								lmro = InitializeObj(lmro);

							
							// The interface name is the masslet's namespace plus the given name.
							// For example, masslet "Lib.Alarm" with "IStatus" gives "Lib.IStatus".
							lc.interf = GetNameSpace(lmro.name)+lhs[1].Trim();
							if (lhs.Length > 2)
								lc.func = lhs[2].Trim();
							else
								lc.func = "AddSubscriber";								
						}
						else //fortemp
							lmro.name = lhs[0].Trim();


						
						if (rhs.Length > 1)
						{
							if (!tb.ContainsKey(rhs[0].Trim()))
								throw new Exception("archtecture contains an undefined masslet");
					
							rmro = (MassletReflectObject)tb[rhs[0].Trim()];
							//是否已经添加过
							for (int i = 0; i<masslets.Count; ++i)
							{
								if (masslets[i].name == rmro.name)
								{
									rpos = i;
									break;
								}
							}
							if (rpos!=-1)
								rmro = masslets[rpos];
							else
								rmro = InitializeObj(rmro);

							rc.interf = GetNameSpace(rmro.name)+rhs[1].Trim();
							if (rhs.Length > 2)
								rc.func = rhs[2].Trim();
							else
								rc.func = "GetSubscriber";	

						}
						else //fortemp
							rmro.name = rhs[0].Trim();

						if (lhs.Length > 1)
						{							
							// Outputs are keyed by the target's name and inputs by the source's
							// name. Connecting the same pair twice throws on Add.
							lmro.tbOutput.Add(rmro.name, lc);
							if (lpos != -1)
								masslets[lpos] = lmro;
							else
								masslets.Add(lmro);
						}
						if (rhs.Length > 1)
						{
							rmro.tbInput.Add(lmro.name, rc);
							if (rpos != -1)
								masslets[rpos] = rmro;
							else
								masslets.Add(rmro);
						}
					}
				}
			}


			//只提供主动massletl的Start参数
			foreach (MassletReflectObject m in masslets)
			{
				// A start statement takes effect only if its masslet took part in at least one
				// connection, since only those masslets are in the list. With duplicate start
				// statements, IndexOf picks the first.
				if (starts.Contains(m.name))
				{
					Connector connect = new Connector();
					connect.func = ends[starts.IndexOf(m.name)];
					connect.interf = "Stop";
					m.tbInput.Add("Start", connect);
				}
			}
		}
		
		
		/// <summary>
		/// ParseActuator 助手函数
		/// </summary>
		/// <param name="param"></param>
		private static void ParseArchParam(string param, Actuator act, Hashtable tb)
		{
			// Each ';'-separated "alias.param=value" sets that param's value and adds the param to
			// the matching masslet in the actuator's list. A masslet that isn't in the list is
			// silently skipped.
			List<MassletReflectObject> masslets = act.mActuator;
			string[] strs = param.Split(new char[] {';'});//获得各个连接表达式	
			
			foreach (string s in strs)//s=a_start.status->b.sData
			{
				//去头去尾除去空格、回车
				string temp = s.Trim(new char[] {'\r', '\n', ' ', '\t'});
				if (temp.Length > 0)
				{
					string[] strs2 = temp.Split(new char[]{'='});//strs2: name=value;

					string[] strs3 = strs2[0].Split(new char[]{'.'});//strs3: name.value

					MassletReflectObject mrfob = (MassletReflectObject)tb[strs3[0].Trim()];
					string mname = mrfob.name;
					string pname = strs3[1].Trim();
					ParamObject prfob = (ParamObject)mrfob.tbparam[pname];
					prfob.value = strs2[1].Trim();


					//匹配是否已经添加到actconf
					for (int i = 0; i<masslets.Count ; ++i)
					{
						if (masslets[i].name == mname)
						{
							masslets[i].tbparam.Add(pname, prfob);
							break;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// ParseActuator的辅助函数
		/// </summary>
		/// <param name="rfob"></param>
		/// <returns></returns>
		private static MassletReflectObject InitializeObj(MassletReflectObject rfob)
		{
			rfob.tbInput = new Hashtable();
			rfob.tbOutput = new Hashtable();
			rfob.tbparam = new Hashtable();

			return rfob;
		}


		/// <summary>
		/// 获取masslet的命名空间
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		private static string GetNameSpace(string name)
		{
			// Keeps everything up to and including the last dot. For example, "A.B.C" gives
			// "A.B.", and a name with no dot gives "".
			int index = name.LastIndexOf('.') + 1;
			return name.Remove(index, name.Length - index);
		}
	}
}
