// 替身：System.Management（WMI）。Mono 的 ManagementClass.GetInstances 抛出 NotImplementedException，
// 这里只实现 VelleTra 与 DBControl 调用的成员，所读的类与属性都取自本机：
//   Win32_Processor（ProcessorId、AddressWidth）、Win32_DiskDrive（Model）、
//   Win32_NetworkAdapterConfiguration（IPEnabled、IpAddress、MacAddress）。
namespace System.Management
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;

    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the path and the options, so every query reads the local machine. The
        /// real ManagementScope connects to the WMI namespace the path names, which may be on
        /// another computer.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        internal string isQuery;

        public ObjectQuery(string query)
        {
            isQuery = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery iQuery;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            iQuery = query;
        }

        /// <summary>
        /// 执行 "select ... from 类名" 查询，返回该类的全部实例
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only the class name after FROM is used here, and the selected properties and any
            // WHERE clause are ignored. The real searcher runs the whole WQL query and returns
            // only the matching instances.
            Match lm = Regex.Match(iQuery.isQuery, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            return new ManagementClass(lm.Groups[1].Value).GetInstances();
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        internal Dictionary<string, PropertyData> iProperties =
            new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            // A missing property throws KeyNotFoundException in this stub. The real collection
            // throws ManagementException ("Not found").
            get { return iProperties[propertyName]; }
        }
    }

    public class ManagementObject : IDisposable
    {
        private PropertyDataCollection iProperties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return iProperties; }
        }

        public object this[string propertyName]
        {
            get { return iProperties[propertyName].Value; }
        }

        internal ManagementObject Set(string propertyName, object value)
        {
            iProperties.iProperties[propertyName] = new PropertyData { Value = value };
            return this;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        internal List<ManagementObject> iObjects = new List<ManagementObject>();

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return iObjects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        private string isClassName;

        public ManagementClass(string path)
        {
            isClassName = path;
        }

        /// <summary>
        /// 读取本机该类的实例
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection lmoc = new ManagementObjectCollection();
            switch (isClassName.ToLowerInvariant())
            {
                case "win32_processor":
                    lmoc.iObjects.Add(new ManagementObject()
                        .Set("ProcessorId", GetProcessorId())
                        .Set("AddressWidth", (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32)));
                    break;
                case "win32_diskdrive":
                    foreach (string lsDevice in Directory.GetDirectories("/sys/block").OrderBy(s => s))
                    {
                        string lsModel = ReadFile(Path.Combine(lsDevice, "device/model"))
                            ?? ReadFile(Path.Combine(lsDevice, "device/vendor"));
                        if (lsModel != null)
                            lmoc.iObjects.Add(new ManagementObject().Set("Model", lsModel));
                    }
                    break;
                case "win32_networkadapterconfiguration":
                    foreach (NetworkInterface lni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPAddress[] liaAddress = lni.GetIPProperties().UnicastAddresses.Select(a => a.Address).ToArray();
                        string[] lsAddress = liaAddress
                            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                            .Select(a => a.ToString()).ToArray();
                        byte[] lbMac = lni.GetPhysicalAddress().GetAddressBytes();
                        lmoc.iObjects.Add(new ManagementObject()
                            .Set("IPEnabled", lni.OperationalStatus == OperationalStatus.Up
                                && lni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && liaAddress.Any(a => a.AddressFamily == AddressFamily.InterNetwork))
                            .Set("IpAddress", lsAddress)
                            .Set("MacAddress", lbMac.Length == 0 ? null : string.Join(":", lbMac.Select(b => b.ToString("X2")))));
                    }
                    break;
                default:
                    throw new ArgumentException("无效的类 " + isClassName);
            }
            return lmoc;
        }

        /// <summary>
        /// CPU 标识：Arm 取 MIDR_EL1 寄存器，其余取 /proc/cpuinfo 的 family/model/stepping 签名（十六进制）
        /// </summary>
        private static string GetProcessorId()
        {
            string lsMidr = ReadFile("/sys/devices/system/cpu/cpu0/regs/identification/midr_el1");
            if (lsMidr != null)
                return ulong.Parse(lsMidr.Replace("0x", ""), NumberStyles.HexNumber).ToString("X16");

            string lsCpuInfo = File.ReadAllText("/proc/cpuinfo");
            int liFamily = CpuInfoValue(lsCpuInfo, "cpu family");
            int liModel = CpuInfoValue(lsCpuInfo, "model");
            int liStepping = CpuInfoValue(lsCpuInfo, "stepping");
            int liSignature = liStepping | (liModel & 0xF) << 4 | Math.Min(liFamily, 0xF) << 8
                | (liModel >> 4) << 16 | Math.Max(liFamily - 0xF, 0) << 20;
            // On x86 the real ProcessorId is 16 hex digits that also carry the CPUID feature
            // flags. This stub returns only the 8-digit signature.
            return liSignature.ToString("X8");
        }

        private static int CpuInfoValue(string vsCpuInfo, string vsKey)
        {
            return int.Parse(Regex.Match(vsCpuInfo, "^" + vsKey + @"\s*:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
        }

        private static string ReadFile(string vsPath)
        {
            return File.Exists(vsPath) ? File.ReadAllText(vsPath).Trim() : null;
        }
    }
}
