/*
 * Reports this machine's bitness, operating system name and version, processor and board
 * identifiers, physical memory, free drive space and MAC addresses. Each getter reads its source
 * again on every call; nothing is cached. The WMI queries go through WmiFirst, which returns the
 * first result row or null. Every member except the bitness ones catches its own exceptions, logs
 * them as warnings and falls back to an empty or zero value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Facts of this machine for the inventory and the logs. Processor and memory details come
    /// from WMI; where WMI can't be asked, the failure is logged and the detail stays empty.
    /// </summary>
    public static class MachineHelper
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The process bitness, which can differ from the system's: a 32-bit process on 64-bit
        /// Windows gives false here, while Is64BitOperatingSystem gives true.
        /// </summary>
        public static bool IsCompiledAs64BitApplication
        {
            get { return Environment.Is64BitProcess; }
        }

        public static string CurrentOSBitness
        {
            get { return Is64BitOperatingSystem() ? "64-bit" : "32-bit"; }
        }

        /// <summary>
        /// Product name, service pack and version, e.g. "Windows 10 Pro  10.0.19045.0".
        /// </summary>
        public static string CurrentOSString
        {
            get
            {
                // The platform name, e.g. "Win32NT", is only the fallback; the registry's product
                // name replaces it below when present.
                var os = new OSInfo
                {
                    Name = Environment.OSVersion.Platform.ToString(),
                    ServicePacks = Environment.OSVersion.ServicePack,
                    Version = Environment.OSVersion.Version
                };
                try
                {
                    var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    // A missing key or a missing value leaves productName null, so the platform
                    // name is kept.
                    var productName = key == null ? null : key.GetValue("ProductName") as string;
                    if (!string.IsNullOrEmpty(productName))
                        os.Name = productName;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception reading the operating system's product name", ex, TraceEventType.Warning);
                }
                return os.ToString();
            }
        }

        public static CPUInfo CPUInfo
        {
            get
            {
                // Architecture comes from the runtime rather than WMI, so it is filled in even
                // when both queries fail. If the board query throws, the processor fields set just
                // before it are kept.
                var info = new CPUInfo { Architecture = RuntimeInformation.OSArchitecture.ToString() };
                try
                {
                    var processor = WmiFirst("SELECT Manufacturer, ProcessorId FROM Win32_Processor");
                    if (processor != null)
                    {
                        info.Manufacturer = processor["Manufacturer"] as string;
                        info.ProcessorID = processor["ProcessorId"] as string;
                    }
                    var board = WmiFirst("SELECT SerialNumber FROM Win32_BaseBoard");
                    if (board != null)
                        info.MotherboardID = board["SerialNumber"] as string;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception reading processor details from WMI", ex, TraceEventType.Warning);
                }
                return info;
            }
        }

        /// <summary>
        /// Physical memory in bytes; 0 when it can't be read.
        /// </summary>
        public static long MemorySize
        {
            get
            {
                try
                {
                    var system = WmiFirst("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                    // A missing row gives 0. Convert.ToInt64 also turns a null property value into
                    // 0 and converts WMI's unsigned value to long.
                    return system == null ? 0 : Convert.ToInt64(system["TotalPhysicalMemory"]);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception reading the memory size from WMI", ex, TraceEventType.Warning);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Free space in KB on the drive, e.g. "C"; 0 when the drive can't be read.
        /// </summary>
        public static long GetDriveSpace(string driveLetter)
        {
            try
            {
                // Integer division truncates the result, so 1,500 free bytes report as 1 KB. An
                // invalid drive name throws and is caught below, giving 0.
                return new DriveInfo(driveLetter).AvailableFreeSpace / 1024;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception reading the free space of drive '{0}'", driveLetter), ex, TraceEventType.Warning);
                return 0;
            }
        }

        /// <summary>
        /// MAC addresses of the network adapters, loopback left out, joined by ";".
        /// </summary>
        public static string ConcatenatedMACAddressList
        {
            get
            {
                try
                {
                    // Adapters without a physical address produce an empty string and are dropped.
                    // Distinct keeps a MAC shared by several adapters only once.
                    return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => n.GetPhysicalAddress().ToString())
                        .Where(mac => mac.Length > 0)
                        .Distinct());
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception listing MAC addresses", ex, TraceEventType.Warning);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns null when the query yields no rows. Query exceptions are not caught here; they
        /// reach the caller's catch.
        /// </summary>
        private static ManagementBaseObject WmiFirst(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            {
                return searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
            }
        }
    }
}
