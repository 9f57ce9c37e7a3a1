/*
 * Gives each USB device a small integer handle, keeps it current from WMI events, and tells a
 * hooked window when devices arrive or leave. At construction every device the USB database
 * reports gets a handle, and a WMI watcher starts checking for Win32_USBControllerDevice instance
 * events every three seconds. The event handler updates the handle map and the database, and sends
 * a device-change message to the hooked window. The query methods turn a handle back into an
 * instance ID and pass it on to the database, or reformat a drive letter for it. The handle map
 * and the window handle are shared between the WMI event thread and the caller's thread, and Close
 * stops the watcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace USBObserver
{
    #region "Interface"

    /// <summary>
    /// USBObserver控制对象接口
    /// </summary>
    [Guid("5C4D00EC-4FA6-487b-8856-7CD7DE75C428")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IActionsUSBObserver
    {
        /// <summary>
        /// 关联的窗口句柄
        /// </summary>
        /// <param name="nWindowHandle">窗口句柄</param>
        [DispId(1)]
        void HookWindow(Int32 nWindowHandle);
        /// <summary>
        /// 取消关联窗口
        /// </summary>
        [DispId(2)]
        void UnHookWindow();
        /// <summary>
        /// 获取设备句柄所对应的设备的可用的盘符
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <param name="nCount">结果的数量</param>
        /// <returns>盘符数组</returns>
        [DispId(3)]
        string GetDriverLetterByDeviceHandle(Int32 nDeviceHandle, ref Int32 nCount);
        /// <summary>
        /// 获取盘符所对应的端口号
        /// </summary>
        /// <param name="chLetter">盘符</param>
        /// <returns>端口号字符串，格式如:3-2-5-1</returns>
        [DispId(4)]
        string GetPortStringByDriveLetter(char chLetter);
        /// <summary>
        /// 获取与指定设备句柄关联的设备的DevicePath
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <returns>DevicePath字符串</returns>
        [DispId(5)]
        string GetDevicePathByDeviceHandle(Int32 nDeviceHandle);
        /// <summary>
        /// 获取指定盘符对应的设备的DevicePath
        /// </summary>
        /// <param name="chLetter">盘符</param>
        /// <returns>DevicePath字符串</returns>
        [DispId(6)]
        string GetDevicePathByDriveLetter(char chLetter);
        /// <summary>
        /// 获取指定设备句柄对应的设备的设备类型
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <returns>设备类型字符串</returns>
        [DispId(7)]
        string GetDeviceTypeByDeviceHandle(Int32 nDeviceHandle);
    }

    #endregion

    /// <summary>
    /// USB接口
    /// </summary>
    [
    ProgId("USBObserver.ActionsUSBObserver"),
    ClassInterface(ClassInterfaceType.None),
    Guid("B6C649CF-BF1A-4f82-A6C8-C29E03D7ACAB")
    ]

    public class ActionsUSBObserver : IActionsUSBObserver
    {
        /// <summary>
        /// Target of every device-change message; 0 means no window is hooked, and the handler and
        /// HookWindow only send while it is above 0.
        /// </summary>
        private int m_nWindowHandle;
        /// <summary>
        /// Maps a device instance ID to the handle given to the window. Handles start at 1, so 0
        /// always means "no device". The WMI thread changes it while the window's calls walk it,
        /// so it is a concurrent map.
        /// </summary>
        private ConcurrentDictionary<string, int> m_DeviceID2DevHandle = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Next handle to give out. It only ever goes up, so a handle removed from the map is not
        /// given to another device while this object lives.
        /// </summary>
        private int m_nCurrentSequence = 1;
        //注册监控事件
        ManagementEventWatcher watcher;
        /// <summary>
        /// Filled in by the constructor, which then builds the watcher from this query and the
        /// scope.
        /// </summary>
        WqlEventQuery query = new WqlEventQuery();
        ManagementOperationObserver observer = new ManagementOperationObserver();
        ManagementScope scope = new ManagementScope(@"root\CIMV2");
        /// <summary>
        /// Holds the USB device tree; every lookup by instance ID, drive letter or device path is
        /// passed to it.
        /// </summary>
        private USB m_USBBusDatabase = new USB();

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public ActionsUSBObserver()
        {
            // Seeds the map with the devices present at start, so they have handles before any
            // event arrives.
            StringCollection devices = m_USBBusDatabase.GetAllDevice(true);
            int nDeviceID = 0;
            foreach (string strInstanceID in devices)
            {
                // An instance ID listed twice keeps the handle from its first appearance.
                if (!m_DeviceID2DevHandle.TryGetValue(strInstanceID, out nDeviceID))
                {
                    nDeviceID = m_nCurrentSequence;
                    // Post-increment stores the current value and then advances, so the first new
                    // ID gets 1, the next 2, and so on.
                    m_DeviceID2DevHandle[strInstanceID] = m_nCurrentSequence++;
                }
            }

            // Run once before the watcher starts, since the watcher is built from this scope and
            // query.
            scope.Options.EnablePrivileges = true;
            // __InstanceOperationEvent also covers modification events; the handler's switch
            // ignores any class other than creation and deletion.
            query.EventClassName = "__InstanceOperationEvent";
            // WMI polls at this interval, so a plug or unplug can be reported up to three seconds
            // late.
            query.WithinInterval = new TimeSpan(0, 0, 3);
            query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice' ";
            watcher = new ManagementEventWatcher(scope, query);
            watcher.EventArrived += DiskEventArrived;
            // From here on DiskEventArrived can run on a WMI thread at the same time as calls to
            // the query methods.
            watcher.Start();
        }

        //上层热插拔事件响应函数，这里做了消息分发
        public void DiskEventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject mbo = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            // Antecedent and Dependent are WMI object paths with doubled backslashes; collapsing
            // them gives ordinary single-backslash IDs.
            string strAntecedent = mbo["Antecedent"].ToString().Replace(@"\\", @"\");
            string strDependent = mbo["Dependent"].ToString().Replace(@"\\", @"\");
            string strDeviceID = "";
            string strRootHubID = "";
            // Captures the text between the last two double quotes at the end of the path, e.g.
            // X.DeviceID="ABC\1" gives ABC\1. With no match the ID stays empty.
            Regex reg = new Regex(@"^.*[""](.*)[""]$");
            if (reg.Match(strDependent).Success)
            {
                strDeviceID = reg.Match(strDependent).Groups[1].Value;
            }
            if (reg.Match(strAntecedent).Success)
            {
                strRootHubID = reg.Match(strAntecedent).Groups[1].Value;
            }
            int nDeviceID = 0;
            // The event's class name picks the action; for any other event class nothing is done.
            switch (e.NewEvent.ClassPath.ClassName)
            {
                case "__InstanceCreationEvent"://创建事件
                    USB.Run_Log("__InstanceCreationEvent");
                    // A creation event for a node the database already holds sends nothing, so
                    // repeated events for one device give at most one arrival.
                    if (!m_USBBusDatabase.HasDeviceNode(strDeviceID))
                    {
                        // The database is refreshed under the hub named in Antecedent, and the ID
                        // is then replaced by the one GetRootDeviceID returns, so the handle is
                        // keyed by that ID.
                        m_USBBusDatabase.RefreshDatabase(strRootHubID);
                        strDeviceID = m_USBBusDatabase.GetRootDeviceID(strDeviceID);
                        // An ID that already has a handle keeps it, so the window sees the same
                        // number as before.
                        if (!m_DeviceID2DevHandle.TryGetValue(strDeviceID, out nDeviceID))
                        {
                            nDeviceID = m_nCurrentSequence;
                            m_DeviceID2DevHandle[strDeviceID] = m_nCurrentSequence++;
                        }
                        //过滤掉非Actions设备
                        if (m_nWindowHandle > 0 && m_USBBusDatabase.IsActionsDeviceByInstanceID(strDeviceID))
                        {
                            USB.Run_Log("Send Create!\n");
                            // The device-change message carries DEVICE_ARRIVAL as the event and
                            // the handle as the last argument.
                            USB.SendMessage(m_nWindowHandle, (int)USB.DBT.DEVICE_CHANGE, (int)USB.DBT.DEVICE_ARRIVAL, nDeviceID);
                        }
                    }
                    break;
                case "__InstanceDeletionEvent"://删除事件
                    USB.Run_Log("__InstanceDeletionEvent");
                    // Looks up the ID as taken from the event, without GetRootDeviceID; an ID with
                    // no handle sends nothing and only leaves the database.
                    if (m_DeviceID2DevHandle.TryGetValue(strDeviceID, out nDeviceID))
                    {
                        // The database check runs before RemoveDeviceNode below, while the node is
                        // still known to it.
                        if (m_nWindowHandle > 0 && m_USBBusDatabase.IsActionsDeviceByInstanceID(strDeviceID))
                        {
                            USB.Run_Log("Send Delete\n");
                            USB.SendMessage(m_nWindowHandle, (int)USB.DBT.DEVICE_CHANGE, (int)USB.DBT.DEVICE_REMOVE_COMPLETE, nDeviceID);
                        }
                        // The handle is dropped after the message is sent.
                        m_DeviceID2DevHandle.TryRemove(strDeviceID, out nDeviceID);
                    }
                    // Runs whether or not the ID had a handle.
                    m_USBBusDatabase.RemoveDeviceNode(strDeviceID);
                    break;
            }
        }

        //==============================================================================
        /// <summary>
        /// 获取指定盘符对应的端口号
        /// </summary>
        /// <param name="chLetter">盘符</param>
        /// <returns>端口号字符串，格式如:3-2-5-1</returns>
        public string GetPortStringByDriverLetter(char chLetter)
        {
            // Turns a letter into the root form the database expects, e.g. 'E' becomes "E:\".
            string strDriveLetter = string.Format(@"{0}:\", chLetter);
            return m_USBBusDatabase.GetPortStringByDriveLetter(strDriveLetter);
        }

        /// <summary>
        /// 关联的窗口句柄
        /// </summary>
        /// <param name="nWindowHandle">窗口句柄</param>
        public void HookWindow(Int32 nWindowHandle)
        {
            // Stored before the loop so the replay goes to the new window; a handle of 0 or below
            // only unhooks and replays nothing.
            m_nWindowHandle = nWindowHandle;
            int nDeviceHandle = 0;

            // Replays an arrival for each mapped device the database reports as an Actions device,
            // so the window learns of devices that were present before it was hooked.
            foreach (string strInstanceID in m_DeviceID2DevHandle.Keys)
            {
                nDeviceHandle = m_DeviceID2DevHandle[strInstanceID];
                if (m_nWindowHandle > 0 && m_USBBusDatabase.IsActionsDeviceByInstanceID(strInstanceID))
                {
                    USB.SendMessage(m_nWindowHandle, (int)USB.DBT.DEVICE_CHANGE, (int)USB.DBT.DEVICE_ARRIVAL, nDeviceHandle);
                }
            }
        }

        /// <summary>
        /// 取消关联窗口
        /// </summary>
        public void UnHookWindow()
        {
            // Later events still update the map and database but send no messages.
            m_nWindowHandle = 0;
        }

        /// <summary>
        /// 获取设备句柄所对应的设备的可用的盘符
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <param name="nCount">结果的数量</param>
        /// <returns>盘符数组</returns>
        public string GetDriverLetterByDeviceHandle(Int32 nDeviceHandle, ref Int32 nCount)
        {
            // Reverse lookup by scanning the map; handles are never given out twice, so at most
            // one entry matches.
            foreach (string strInstanceID in m_DeviceID2DevHandle.Keys)
            {
                if (m_DeviceID2DevHandle[strInstanceID] == nDeviceHandle)
                {
                    // nCount is set by the database method.
                    return m_USBBusDatabase.GetDriveLetterByInstanceID(strInstanceID, ref nCount);
                }
            }
            // An unknown handle gives a count of 0 and an empty string.
            nCount = 0;
            return "";
        }

        /// <summary>
        /// 获取与指定设备句柄关联的设备的DevicePath
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <returns>DevicePath字符串</returns>
        public string GetDevicePathByDeviceHandle(Int32 nDeviceHandle)
        {
            foreach (string strInstanceID in m_DeviceID2DevHandle.Keys)
            {
                if (m_DeviceID2DevHandle[strInstanceID] == nDeviceHandle)
                {
                    return m_USBBusDatabase.GetDevicePathByInstanceID(strInstanceID);
                }
            }
            // An unknown handle gives an empty string.
            return "";
        }

        /// <summary>
        /// 获取指定盘符对应的设备的DevicePath
        /// </summary>
        /// <param name="chLetter">盘符</param>
        /// <returns>DevicePath字符串</returns>
        public string GetDevicePathByDriveLetter(char chLetter)
        {
            string strDriveLetter = string.Format(@"{0}:\", chLetter);
            return m_USBBusDatabase.GetDevicePathByDriveLetter(strDriveLetter);
        }

        /// <summary>
        /// 获取指定设备句柄对应的设备的设备类型
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <returns>设备类型字符串</returns>
        public string GetDeviceTypeByDeviceHandle(int nDeviceHandle)
        {
            foreach (string strInstanceID in m_DeviceID2DevHandle.Keys)
            {
                if (m_DeviceID2DevHandle[strInstanceID] == nDeviceHandle)
                {
                    // Looks up the type for the matching instance ID, passing true as the
                    // database's second argument.
                    return m_USBBusDatabase.GetDeviceTypeByInstanceID(strInstanceID, true);
                }
            }
            // An unknown handle gives an empty string.
            return "";
        }

        /// <summary>
        /// 获取盘符所对应的端口号
        /// </summary>
        /// <param name="chLetter">盘符</param>
        /// <returns>端口号字符串，格式如:3-2-5-1</returns>
        public string GetPortStringByDriveLetter(char chLetter)
        {
            // Same as GetPortStringByDriverLetter; this is the spelling the interface exposes.
            string strDriveLetter = string.Format(@"{0}:\", chLetter);
            return m_USBBusDatabase.GetPortStringByDriveLetter(strDriveLetter);
        }

        /// <summary>
        /// 根据指定的设备路径获取对应的设备句柄
        /// </summary>
        /// <param name="strDevicePath">设备路径</param>
        /// <returns>设备句柄</returns>
        public int GetDeviceHandleByDevicePath(string strDevicePath)
        {
            // Stays 0 when the path has no instance ID; TryGetValue also yields 0 when the ID has
            // no handle.
            int nDeviceHandle = 0;
            string strInstanceID = m_USBBusDatabase.GetInstanceIDByDevicePath(strDevicePath);
            if (!string.IsNullOrEmpty(strInstanceID))
            {
                m_DeviceID2DevHandle.TryGetValue(strInstanceID, out nDeviceHandle);
            }
            return nDeviceHandle;
        }

        /// <summary>
        /// 刷新指定路径的可移动设备
        /// </summary>
        /// <param name="strDevicePath">设备路径</param>
        public void RefreshPortableDevice(string strDevicePath)
        {
            // Gives 0 when the path is unknown, and both messages then carry handle 0.
            int nDeviceHandle = GetDeviceHandleByDevicePath(strDevicePath);
            // Posted without waiting. The removal goes first so the window sees the device leave
            // and then return, which makes it read the device again.
            USB.PostMessage(m_nWindowHandle, (int)USB.DBT.DEVICE_CHANGE, (int)USB.DBT.DEVICE_REMOVE_COMPLETE, nDeviceHandle);
            USB.PostMessage(m_nWindowHandle, (int)USB.DBT.DEVICE_CHANGE, (int)USB.DBT.DEVICE_ARRIVAL, nDeviceHandle);
        }

        /// <summary>
        /// 关闭WMI监控
        /// </summary>
        public void Close()
        {
            // Stops event delivery; the handle map and the database keep their last state.
            watcher.Stop();
        }

        /// <summary>
        /// 获取指定设备句柄对应的设备的友好名称
        /// </summary>
        /// <param name="nDeviceHandle">设备句柄</param>
        /// <returns>友好名称字符串</returns>
        public string GetFriendlyNameByDeviceHandle(Int32 nDeviceHandle)
        {
            // Same reverse scan as the other handle lookups; an unknown handle gives an empty
            // string.
            foreach (string strInstanceID in m_DeviceID2DevHandle.Keys)
            {
                if (m_DeviceID2DevHandle[strInstanceID] == nDeviceHandle)
                {
                    return m_USBBusDatabase.GetFriendlyNameByInstanceID(strInstanceID);
                }
            }
            return "";
        }
    }
}
