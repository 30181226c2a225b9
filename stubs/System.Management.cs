// Stand-in for the .NET Framework's System.Management (WMI), which Mono does not implement. It holds
// only the members that AvailableCPU and AvailableMemory call, and answers the two classes they
// query, Win32_Processor and Win32_PhysicalMemory, from this machine's /proc and /sys. A value the
// machine does not publish is null, as WMI leaves a property it cannot fill.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    public class ObjectQuery
    {
        internal string m_class;

        /// <summary>
        /// Takes "select * from CLASS": the class is the last word.
        /// </summary>
        public ObjectQuery(string query)
        {
            string[] words = query.Trim().Split(' ');
            m_class = words[words.Length - 1];
        }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery m_query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(m_query.m_class);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private string m_class;

        public ManagementClass(string path)
        {
            m_class = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(m_class);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        // CPUID leaf 1 EDX bits, in order, as /proc/cpuinfo names them on x86.
        private static readonly string[] EDXFLAGS = ("fpu vme de pse tsc msr pae mce cx8 apic - sep mtrr pge mca cmov "
            + "pat pse36 pn clflush - dts acpi mmx fxsr sse sse2 ss ht tm ia64 pbe").Split(' ');

        private List<ManagementObject> m_objects = new List<ManagementObject>();

        internal ManagementObjectCollection(string cls)
        {
            if (cls == "Win32_Processor")
            {
                // One instance per physical package, from the first logical processor listed in it.
                List<string> packages = new List<string>();
                foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new string[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, string> cpu = new Dictionary<string, string>();
                    foreach (string line in block.Split('\n'))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0 && !cpu.ContainsKey(line.Substring(0, colon).Trim()))
                            cpu.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                    }
                    string package = cpu.ContainsKey("physical id") ? cpu["physical id"] : "0";
                    if (!cpu.ContainsKey("processor") || packages.Contains(package))
                        continue;
                    packages.Add(package);
                    m_objects.Add(Processor(cpu));
                }
            }
            else if (cls == "Win32_PhysicalMemory")
            {
                // The modules themselves are not listed to a user; the memory they add up to is.
                ManagementObject mem = new ManagementObject();
                mem.m_values.Add("Capacity", (ulong)MemInfo("MemTotal") * 1024);
                m_objects.Add(mem);
            }
            else
                throw new ArgumentException("no such class in this stand-in: " + cls);
        }

        private static ManagementObject Processor(Dictionary<string, string> cpu)
        {
            ManagementObject obj = new ManagementObject();
            ulong id = 0;
            if (cpu.ContainsKey("cpu family"))
            {
                // x86: CPUID leaf 1 EDX (feature flags) then EAX (signature), rebuilt from the
                // family, model and stepping Linux reports.
                int family = int.Parse(cpu["cpu family"]), model = int.Parse(cpu["model"]);
                int baseFamily = Math.Min(family, 15);
                uint eax = (uint)(int.Parse(cpu["stepping"]) | (model & 0xF) << 4 | baseFamily << 8
                    | (model >> 4) << 16 | (family - baseFamily) << 20);
                uint edx = 0;
                List<string> flags = new List<string>(cpu["flags"].Split(' '));
                for (int i = 0; i < EDXFLAGS.Length; i++)
                    if (flags.Contains(EDXFLAGS[i]))
                        edx |= 1u << i;
                id = (ulong)edx << 32 | eax;
                obj.m_values.Add("Manufacturer", cpu["vendor_id"]);
            }
            else if (cpu.ContainsKey("CPU implementer"))
            {
                // ARM: the Main ID Register, rebuilt from the fields Linux reports.
                id = Hex(cpu["CPU implementer"]) << 24 | Hex(cpu["CPU variant"]) << 20 | 0xFUL << 16
                    | Hex(cpu["CPU part"]) << 4 | ulong.Parse(cpu["CPU revision"]);
                obj.m_values.Add("Manufacturer", Hex(cpu["CPU implementer"]) == 0x41 ? "ARM" : "CPU implementer " + cpu["CPU implementer"]);
            }
            obj.m_values.Add("ProcessorId", id.ToString("X16"));

            object speed = null;
            string freq = "/sys/devices/system/cpu/cpu" + cpu["processor"] + "/cpufreq/scaling_cur_freq";
            if (cpu.ContainsKey("cpu MHz"))
                speed = (uint)Math.Round(double.Parse(cpu["cpu MHz"], CultureInfo.InvariantCulture));
            else if (File.Exists(freq))
                speed = uint.Parse(File.ReadAllText(freq).Trim()) / 1000;
            obj.m_values.Add("CurrentClockSpeed", speed);
            return obj;
        }

        private static ulong Hex(string s)
        {
            return ulong.Parse(s.Replace("0x", ""), NumberStyles.HexNumber);
        }

        /// <summary>
        /// A /proc/meminfo figure in kB.
        /// </summary>
        internal static long MemInfo(string key)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
                if (line.StartsWith(key + ":"))
                    return long.Parse(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            throw new ArgumentException("no such figure in /proc/meminfo: " + key);
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(m_values); }
        }

        public object GetPropertyValue(string name)
        {
            return m_values[name];
        }
    }

    public class PropertyDataCollection
    {
        private Dictionary<string, object> m_values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            m_values = values;
        }

        public PropertyData this[string name]
        {
            get { return new PropertyData(m_values[name]); }
        }
    }

    public class PropertyData
    {
        private object m_value;

        internal PropertyData(object value)
        {
            m_value = value;
        }

        public object Value
        {
            get { return m_value; }
        }
    }
}
