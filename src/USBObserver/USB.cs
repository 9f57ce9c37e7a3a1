using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace USBObserver
{
    /// <summary>
    /// The devices below the USB controllers, read from WMI and the configuration manager. Each
    /// node is kept by its PnP instance ID with its parent, class, service and name, so that a
    /// device can still be typed and keyed after it has been unplugged.
    /// </summary>
    public class USB
    {
        /// <summary>
        /// The window message and its two operations sent to the hooked window. These are the
        /// numbers MainWindow.WndProc and UpdateUSBDevice handle, not the Win32 device messages.
        /// </summary>
        public enum DBT
        {
            DEVICE_CHANGE = 1280,
            DEVICE_ARRIVAL = 1,
            DEVICE_REMOVE_COMPLETE = 2
        }

        private class DeviceNode
        {
            public string m_strParentID = "";
            public string m_strClass = "";
            public string m_strService = "";
            public string m_strName = "";
            public string m_strDevicePath = "";
        }

        // Actions Semiconductor's USB vendor ID
        private const string ACTIONS_VENDOR_ID = "10D6";
        private const string GUID_DEVINTERFACE_USB_DEVICE = "{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string GUID_DEVINTERFACE_WPD = "{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
        private const int CM_DRP_LOCATION_INFORMATION = 0x0E;

        private Dictionary<string, DeviceNode> m_Nodes = new Dictionary<string, DeviceNode>();
        private static Regex m_regVendor = new Regex(@"\\VID_([0-9A-F]{4})&PID_[0-9A-F]{4}", RegexOptions.IgnoreCase);
        private static Regex m_regReference = new Regex(@"^.*[""](.*)[""]$");
        private static Regex m_regLocation = new Regex(@"Port_#(\d+)\.Hub_#(\d+)");

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr User32SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool User32PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out int nDevInst, string strDeviceID, int nFlags);
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out int nParent, int nDevInst, int nFlags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_IDW(int nDevInst, StringBuilder sbBuffer, int nLength, int nFlags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_DevNode_Registry_PropertyW(int nDevInst, int nProperty, out int nType, StringBuilder sbBuffer, ref int nLength, int nFlags);

        public USB()
        {
        }

        #region 消息
        public static void Run_Log(string strText)
        {
            System.Diagnostics.Trace.WriteLine(strText, "USBObserver");
        }

        public static int SendMessage(int hWnd, int msg, int wParam, int lParam)
        {
            return User32SendMessage(new IntPtr(hWnd), msg, new IntPtr(wParam), new IntPtr(lParam)).ToInt32();
        }

        public static int PostMessage(int hWnd, int msg, int wParam, int lParam)
        {
            return User32PostMessage(new IntPtr(hWnd), msg, new IntPtr(wParam), new IntPtr(lParam)) ? 1 : 0;
        }
        #endregion

        #region 设备数据库
        /// <summary>
        /// The hubs and the devices plugged into hub ports, in the order WMI lists them: a root hub
        /// comes before the devices below it.
        /// </summary>
        public StringCollection GetAllDevice(bool bRefresh)
        {
            if (bRefresh)
            {
                RefreshDatabase("");
            }
            StringCollection devices = new StringCollection();
            lock (m_Nodes)
            {
                foreach (string strID in m_Nodes.Keys)
                {
                    if (IsHub(strID) || GetRootDeviceID(strID) == strID)
                    {
                        devices.Add(strID);
                    }
                }
            }
            return devices;
        }

        public bool HasDeviceNode(string strInstanceID)
        {
            lock (m_Nodes)
            {
                return m_Nodes.ContainsKey(strInstanceID);
            }
        }

        public void RemoveDeviceNode(string strInstanceID)
        {
            lock (m_Nodes)
            {
                m_Nodes.Remove(strInstanceID);
            }
        }

        /// <summary>
        /// Reads the devices of one USB controller, or of all of them for an empty ID. A device
        /// that has just arrived may not show all its functions yet, so the read is repeated until
        /// the new nodes stop changing.
        /// </summary>
        public void RefreshDatabase(string strRootHubID)
        {
            int nLastCount = -1;
            for (int i = 0; i < 5; i++)
            {
                int nCount = ReadControllerDevices(strRootHubID);
                if (nCount == nLastCount)
                {
                    break;
                }
                nLastCount = nCount;
                Thread.Sleep(500);
            }
        }

        private int ReadControllerDevices(string strControllerID)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_USBControllerDevice"))
            {
                foreach (ManagementBaseObject mbo in searcher.Get())
                {
                    string strAntecedent = GetReferenceID(mbo["Antecedent"]);
                    if (string.IsNullOrEmpty(strControllerID) || string.Equals(strAntecedent, strControllerID, StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(GetReferenceID(mbo["Dependent"]));
                    }
                }
            }
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT DeviceID, PNPClass, Service, Name FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject mbo in searcher.Get())
                {
                    string strID = (mbo["DeviceID"] ?? "").ToString();
                    if (!ids.Contains(strID))
                    {
                        continue;
                    }
                    DeviceNode node = new DeviceNode();
                    node.m_strParentID = GetParentID(strID);
                    node.m_strClass = (mbo["PNPClass"] ?? "").ToString();
                    node.m_strService = (mbo["Service"] ?? "").ToString();
                    node.m_strName = (mbo["Name"] ?? "").ToString();
                    lock (m_Nodes)
                    {
                        // A node read again keeps the path it was keyed by at arrival.
                        DeviceNode oldNode;
                        if (m_Nodes.TryGetValue(strID, out oldNode))
                        {
                            node.m_strDevicePath = oldNode.m_strDevicePath;
                        }
                        m_Nodes[strID] = node;
                    }
                }
            }
            return ids.Count;
        }

        private static string GetReferenceID(object reference)
        {
            string strReference = (reference ?? "").ToString().Replace(@"\\", @"\");
            Match match = m_regReference.Match(strReference);
            return match.Success ? match.Groups[1].Value : "";
        }

        private static string GetParentID(string strInstanceID)
        {
            int nDevInst, nParent;
            if (CM_Locate_DevNodeW(out nDevInst, strInstanceID, 0) != 0 || CM_Get_Parent(out nParent, nDevInst, 0) != 0)
            {
                return "";
            }
            StringBuilder sbID = new StringBuilder(512);
            if (CM_Get_Device_IDW(nParent, sbID, sbID.Capacity, 0) != 0)
            {
                return "";
            }
            return sbID.ToString();
        }

        private bool IsHub(string strInstanceID)
        {
            DeviceNode node;
            if (strInstanceID.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return m_Nodes.TryGetValue(strInstanceID, out node) && node.m_strService.StartsWith("usbhub", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up from any function of a device (disk, interface, portable device) to the node
        /// plugged into a hub port.
        /// </summary>
        public string GetRootDeviceID(string strInstanceID)
        {
            lock (m_Nodes)
            {
                string strID = strInstanceID;
                DeviceNode node;
                while (m_Nodes.TryGetValue(strID, out node) && m_Nodes.ContainsKey(node.m_strParentID) && !IsHub(node.m_strParentID))
                {
                    strID = node.m_strParentID;
                }
                return strID;
            }
        }

        /// <summary>
        /// An Actions device carries the vendor ID 10D6 in its USB instance ID, for example
        /// USB\VID_10D6&amp;PID_1101\0123456789. This is a test on the string alone, so it still
        /// answers after the device has gone.
        /// </summary>
        public bool IsActionsDeviceByInstanceID(string strInstanceID)
        {
            Match match = m_regVendor.Match(strInstanceID ?? "");
            return match.Success && string.Equals(match.Groups[1].Value, ACTIONS_VENDOR_ID, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The device itself and every node below it.
        /// </summary>
        private List<string> GetDeviceNodes(string strRootID)
        {
            List<string> nodes = new List<string>();
            nodes.Add(strRootID);
            lock (m_Nodes)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    foreach (KeyValuePair<string, DeviceNode> pair in m_Nodes)
                    {
                        if (pair.Value.m_strParentID == nodes[i] && !nodes.Contains(pair.Key))
                        {
                            nodes.Add(pair.Key);
                        }
                    }
                }
            }
            return nodes;
        }

        private string FindNodeByClass(List<string> nodes, string strClass)
        {
            lock (m_Nodes)
            {
                foreach (string strID in nodes)
                {
                    DeviceNode node;
                    if (m_Nodes.TryGetValue(strID, out node) && string.Equals(node.m_strClass, strClass, StringComparison.OrdinalIgnoreCase))
                    {
                        return strID;
                    }
                }
            }
            return "";
        }
        #endregion

        #region 设备属性
        /// <summary>
        /// One of "DiskDrive", "WPD", "ADFU_WINUSB" or "ADFU"; "" for any other device. With
        /// bSearchChildren the functions below the device decide, before the device itself.
        /// </summary>
        public string GetDeviceTypeByInstanceID(string strInstanceID, bool bSearchChildren)
        {
            List<string> nodes = bSearchChildren ? GetDeviceNodes(strInstanceID) : new List<string>() { strInstanceID };
            if (FindNodeByClass(nodes, "DiskDrive") != "")
            {
                return "DiskDrive";
            }
            if (FindNodeByClass(nodes, "WPD") != "")
            {
                return "WPD";
            }
            DeviceNode node;
            lock (m_Nodes)
            {
                if (!IsActionsDeviceByInstanceID(strInstanceID) || !m_Nodes.TryGetValue(strInstanceID, out node))
                {
                    return "";
                }
            }
            if (string.Equals(node.m_strService, "WinUSB", StringComparison.OrdinalIgnoreCase))
            {
                return "ADFU_WINUSB";
            }
            if ((node.m_strClass + node.m_strService + node.m_strName).IndexOf("ADFU", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ADFU";
            }
            return "";
        }

        /// <summary>
        /// The interface path of the device, made from its instance ID; a portable device is
        /// reached through its WPD function. It is the key of the device's node from arrival to
        /// removal.
        /// </summary>
        public string GetDevicePathByInstanceID(string strInstanceID)
        {
            DeviceNode node;
            lock (m_Nodes)
            {
                // The functions of a device may go before it at removal, so its path is kept from
                // the first time it is asked for.
                if (m_Nodes.TryGetValue(strInstanceID, out node) && node.m_strDevicePath != "")
                {
                    return node.m_strDevicePath;
                }
            }
            string strID = strInstanceID;
            string strGuid = GUID_DEVINTERFACE_USB_DEVICE;
            List<string> nodes = GetDeviceNodes(strInstanceID);
            string strWPD = FindNodeByClass(nodes, "WPD");
            if (strWPD != "" && FindNodeByClass(nodes, "DiskDrive") == "")
            {
                strID = strWPD;
                strGuid = GUID_DEVINTERFACE_WPD;
            }
            string strDevicePath = (@"\\?\" + strID.Replace('\\', '#') + "#" + strGuid).ToLowerInvariant();
            if (node != null)
            {
                node.m_strDevicePath = strDevicePath;
            }
            return strDevicePath;
        }

        public string GetInstanceIDByDevicePath(string strDevicePath)
        {
            List<string> ids;
            lock (m_Nodes)
            {
                ids = new List<string>(m_Nodes.Keys);
            }
            foreach (string strID in ids)
            {
                if (GetRootDeviceID(strID) == strID && string.Equals(GetDevicePathByInstanceID(strID), strDevicePath, StringComparison.OrdinalIgnoreCase))
                {
                    return strID;
                }
            }
            return "";
        }

        public string GetFriendlyNameByInstanceID(string strInstanceID)
        {
            DeviceNode node;
            lock (m_Nodes)
            {
                return m_Nodes.TryGetValue(strInstanceID, out node) ? node.m_strName : "";
            }
        }

        /// <summary>
        /// The volumes of the device's disks, one root such as "E:\" per line. A volume is mounted
        /// a little after its disk appears, so an empty answer is asked again for a few seconds.
        /// </summary>
        public string GetDriveLetterByInstanceID(string strInstanceID, ref int nCount)
        {
            string strDrives = "";
            nCount = 0;
            for (int i = 0; i < 10 && nCount == 0; i++)
            {
                if (i > 0)
                {
                    Thread.Sleep(500);
                }
                foreach (string strID in GetDeviceNodes(strInstanceID))
                {
                    foreach (string strDrive in GetDriveLettersOfDisk(strID))
                    {
                        strDrives += strDrive + "\n";
                        nCount++;
                    }
                }
            }
            return strDrives;
        }

        private static List<string> GetDriveLettersOfDisk(string strDiskID)
        {
            List<string> drives = new List<string>();
            string strQuery = string.Format("SELECT * FROM Win32_DiskDrive WHERE PNPDeviceID='{0}'", strDiskID.Replace(@"\", @"\\").Replace("'", @"\'"));
            using (ManagementObjectSearcher disks = new ManagementObjectSearcher(@"root\CIMV2", strQuery))
            {
                foreach (ManagementObject disk in disks.Get())
                {
                    foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            drives.Add(logicalDisk["DeviceID"] + "\\");
                        }
                    }
                }
            }
            return drives;
        }

        private static string GetDiskIDByDriveLetter(string strDriveLetter)
        {
            string strQuery = string.Format("SELECT * FROM Win32_LogicalDisk WHERE DeviceID='{0}'", strDriveLetter.TrimEnd('\\'));
            using (ManagementObjectSearcher logicalDisks = new ManagementObjectSearcher(@"root\CIMV2", strQuery))
            {
                foreach (ManagementObject logicalDisk in logicalDisks.Get())
                {
                    foreach (ManagementObject partition in logicalDisk.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject disk in partition.GetRelated("Win32_DiskDrive"))
                        {
                            return (disk["PNPDeviceID"] ?? "").ToString();
                        }
                    }
                }
            }
            return "";
        }

        public string GetDevicePathByDriveLetter(string strDriveLetter)
        {
            string strDiskID = GetDiskIDByDriveLetter(strDriveLetter);
            if (!HasDeviceNode(strDiskID))
            {
                return "";
            }
            return GetDevicePathByInstanceID(GetRootDeviceID(strDiskID));
        }

        /// <summary>
        /// The hub number and the port at each level down to the device, for example 3-2-5-1 for
        /// port 2 of hub 3, then port 5 of the hub there, then port 1.
        /// </summary>
        public string GetPortStringByDriveLetter(string strDriveLetter)
        {
            string strDiskID = GetDiskIDByDriveLetter(strDriveLetter);
            if (!HasDeviceNode(strDiskID))
            {
                return "";
            }
            string strPorts = "";
            string strID = GetRootDeviceID(strDiskID);
            DeviceNode node;
            while (!strID.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
            {
                Match match = m_regLocation.Match(GetLocationInformation(strID));
                if (!match.Success)
                {
                    break;
                }
                strPorts = int.Parse(match.Groups[1].Value) + (strPorts == "" ? "" : "-" + strPorts);
                lock (m_Nodes)
                {
                    if (!m_Nodes.TryGetValue(strID, out node) || !m_Nodes.ContainsKey(node.m_strParentID))
                    {
                        break;
                    }
                }
                strID = node.m_strParentID;
                if (strID.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
                {
                    strPorts = int.Parse(match.Groups[2].Value) + "-" + strPorts;
                }
            }
            return strPorts;
        }

        private static string GetLocationInformation(string strInstanceID)
        {
            int nDevInst, nType;
            int nLength = 512;
            StringBuilder sbLocation = new StringBuilder(nLength);
            if (CM_Locate_DevNodeW(out nDevInst, strInstanceID, 0) != 0
                || CM_Get_DevNode_Registry_PropertyW(nDevInst, CM_DRP_LOCATION_INFORMATION, out nType, sbLocation, ref nLength, 0) != 0)
            {
                return "";
            }
            return sbLocation.ToString();
        }
        #endregion
    }
}
