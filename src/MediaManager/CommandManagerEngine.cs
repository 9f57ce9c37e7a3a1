using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Xml;

namespace MediaManager
{
    /// <summary>
    /// Runs the queued Command elements one after another on a thread of its own, so scanning,
    /// copying, saving playlists, upgrading and converting never block the window. Everything
    /// that touches the window or the tree goes through the window's Dispatcher.
    /// </summary>
    public class CommandManagerEngine
    {
        private class QueuedCommand
        {
            public string m_strDeviceKey;
            public XmlElement m_XmCommand;
            public XmlElement m_XmHeader;
            public MainWindow m_Owner;
            public MediaManagerDatabase m_Database;
            public int m_nIndex;
            public int m_nTotal;
        }

        private List<QueuedCommand> m_Queue = new List<QueuedCommand>();
        private QueuedCommand m_CurrentCommand;
        private bool m_bCancelCurrent;
        private Thread m_Worker;

        /// <summary>
        /// Queues the list behind the commands already waiting. A null key means the commands
        /// belong to no single device. A DevCancel command takes effect at once: the commands of
        /// that device still waiting are dropped and the one running is stopped.
        /// </summary>
        public void Add(string strDeviceKey, CommandList commandList, MainWindow owner, MediaManagerDatabase db)
        {
            lock (m_Queue)
            {
                for (int i = 0; i < commandList.Count; i++)
                {
                    XmlElement xmCommand = commandList[i];
                    if ("DevCancel" == xmCommand.GetAttribute("Action"))
                    {
                        string strCancelKey = xmCommand.GetAttribute("DeviceKey");
                        m_Queue.RemoveAll(delegate(QueuedCommand queued) { return queued.m_strDeviceKey == strCancelKey; });
                        if (m_CurrentCommand != null && m_CurrentCommand.m_strDeviceKey == strCancelKey)
                        {
                            CancelCurrent();
                        }
                        continue;
                    }
                    QueuedCommand command = new QueuedCommand();
                    command.m_strDeviceKey = strDeviceKey;
                    command.m_XmCommand = xmCommand;
                    command.m_XmHeader = commandList.XmHeader;
                    command.m_Owner = owner;
                    command.m_Database = db;
                    command.m_nIndex = i + 1;
                    command.m_nTotal = commandList.Count;
                    m_Queue.Add(command);
                }
                if (m_Worker == null && m_Queue.Count > 0)
                {
                    m_Worker = new Thread(Run);
                    m_Worker.IsBackground = true;
                    m_Worker.Start();
                }
            }
        }

        /// <summary>
        /// Stops the command running, or drops the next one when none runs.
        /// </summary>
        public void CancelSingle()
        {
            lock (m_Queue)
            {
                if (m_CurrentCommand != null)
                {
                    CancelCurrent();
                }
                else if (m_Queue.Count > 0)
                {
                    m_Queue.RemoveAt(0);
                }
            }
        }

        public void CancelAll()
        {
            lock (m_Queue)
            {
                m_Queue.Clear();
                if (m_CurrentCommand != null)
                {
                    CancelCurrent();
                }
            }
        }

        private void CancelCurrent()
        {
            m_bCancelCurrent = true;
            if ("VConvert" == m_CurrentCommand.m_XmCommand.GetAttribute("Action"))
            {
                m_CurrentCommand.m_Owner.CancelVideoConvert();
            }
        }

        private void Run()
        {
            while (true)
            {
                QueuedCommand command;
                lock (m_Queue)
                {
                    if (m_Queue.Count == 0)
                    {
                        // The thread ends with the queue, and the next Add starts a new one.
                        if (m_CurrentCommand != null)
                        {
                            MainWindow owner = m_CurrentCommand.m_Owner;
                            owner.Dispatcher.BeginInvoke(new Action(delegate() { owner.InitialProgressBarPanel(false, true, 0); }));
                        }
                        m_CurrentCommand = null;
                        m_Worker = null;
                        return;
                    }
                    command = m_Queue[0];
                    m_Queue.RemoveAt(0);
                    m_CurrentCommand = command;
                    m_bCancelCurrent = false;
                }
                try
                {
                    Execute(command);
                }
                catch (Exception ex)
                {
                    MediaManagerCoreWrapper.Log(ex.Message);
                }
            }
        }

        private void ShowProgress(QueuedCommand command, bool bIsAnimated, string strContext)
        {
            MainWindow owner = command.m_Owner;
            owner.Dispatcher.BeginInvoke(new Action(delegate()
            {
                owner.InitialProgressBarPanel(true, bIsAnimated, command.m_nTotal);
                owner.SetStepProgressBarPanel(bIsAnimated, command.m_nIndex, strContext);
            }));
        }

        private void Execute(QueuedCommand command)
        {
            XmlElement xmCommand = command.m_XmCommand;
            MainWindow owner = command.m_Owner;
            MediaManagerDatabase db = command.m_Database;
            string strSource = xmCommand.GetAttribute("Source");
            switch (xmCommand.GetAttribute("Action"))
            {
                case "Scan":
                    ShowProgress(command, true, strSource);
                    StringCollection files = new StringCollection();
                    FileEx.GetFiles(strSource, xmCommand.GetAttribute("FileExtensions"), ref files);
                    foreach (string strFile in files)
                    {
                        if (m_bCancelCurrent)
                        {
                            break;
                        }
                        if ("Playlist" == xmCommand.GetAttribute("Type"))
                        {
                            ScanPlaylist(strFile, command);
                        }
                        else
                        {
                            db.AddMedia(strFile, command.m_XmHeader, owner.Dispatcher);
                        }
                    }
                    break;
                case "Syn":
                    string strTarget = xmCommand.GetAttribute("Target");
                    string strPlaylist = xmCommand.GetAttribute("Header");
                    ShowProgress(command, false, strSource);
                    // A playlist without media only has to exist on the target.
                    if (string.IsNullOrEmpty(strSource))
                    {
                        db.AddPlaylist(strPlaylist, "", command.m_XmHeader, owner.Dispatcher);
                        break;
                    }
                    if (string.IsNullOrEmpty(strTarget))
                    {
                        break;
                    }
                    if (!FileEx.Exists(strTarget))
                    {
                        FileEx.Copy(strSource, strTarget);
                        // A file copied to an MTP player gets its tags from the source's library
                        // entry.
                        int nDrive;
                        string strPath;
                        if (FileEx.IsMTPPath(strTarget, out nDrive, out strPath))
                        {
                            MediaManagerCoreWrapper.MediaAttributes attributes = new MediaManagerCoreWrapper.MediaAttributes();
                            db.GetMediaAttributes(strSource, ref attributes);
                            MediaManagerCoreWrapper.MTPSetFileAttributesEx(nDrive, strPath, attributes);
                        }
                    }
                    // Only a copy that reached the target is recorded.
                    if (!FileEx.Exists(strTarget))
                    {
                        break;
                    }
                    db.DuplicateMediaElement(strSource, strTarget, command.m_XmHeader, owner.Dispatcher);
                    if ("Playlist" == xmCommand.GetAttribute("Type"))
                    {
                        db.AddPlaylist(strPlaylist, strTarget, command.m_XmHeader, owner.Dispatcher);
                    }
                    break;
                case "Del":
                    ShowProgress(command, false, strSource);
                    FileEx.Delete(strSource);
                    if (bool.TrueString == xmCommand.GetAttribute("IsDelMediaElement"))
                    {
                        db.DeleteMediaElement(strSource, command.m_XmHeader, owner.Dispatcher);
                    }
                    break;
                case "Save":
                    SavePlaylist(xmCommand["Playlist"], command);
                    break;
                case "Refresh":
                    string strDeviceKey = xmCommand.GetAttribute("DeviceKey");
                    ShowProgress(command, true, strDeviceKey);
                    owner.Dispatcher.BeginInvoke(new Action(delegate() { owner.ActUSBObserver.RefreshPortableDevice(strDeviceKey); }));
                    break;
                case "Upgrade":
                    string strFirmware = xmCommand.GetAttribute("Firmware");
                    ShowProgress(command, true, strFirmware);
                    // Cleared here, not when the upgrade is queued, so that an earlier upgrade's
                    // end message cannot end this wait.
                    owner.m_bIsUpgradedComplete = false;
                    MediaManagerCoreWrapper.UpgradeDevice(xmCommand.GetAttribute("Device"), strFirmware);
                    // The upgrade module ends with WM_UPGRADE_ONEFINISH, which sets the flag
                    // again; the device is left alone until then.
                    while (!owner.m_bIsUpgradedComplete && !m_bCancelCurrent)
                    {
                        Thread.Sleep(500);
                    }
                    break;
                case "VConvert":
                    // The converter's progress messages set the bar in percent.
                    owner.Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        owner.InitialProgressBarPanel(true, false, 100);
                        owner.SetStepProgressBarPanel(false, 0, strSource);
                    }));
                    string strDesFilePath = "";
                    // OnVideoConverting waits for the converter's end message, which the window
                    // thread handles, so it runs here and never on that thread.
                    if (owner.OnVideoConverting(xmCommand, ref strDesFilePath) == 1)
                    {
                        db.AddMedia(strDesFilePath, command.m_XmHeader, owner.Dispatcher);
                    }
                    break;
                case "Exit":
                    owner.Dispatcher.BeginInvoke(new Action(owner.Close));
                    break;
            }
        }

        /// <summary>
        /// Reads a playlist file found on a device and adds its playlists to the device's node.
        /// An MTP playlist is opened by its object ID.
        /// </summary>
        private void ScanPlaylist(string strFile, QueuedCommand command)
        {
            int nDrive;
            string strPath;
            if (FileEx.IsMTPPath(strFile, out nDrive, out strPath) && !FileEx.IsMTPID(strPath))
            {
                StringBuilder sbID = new StringBuilder(256);
                MediaManagerCoreWrapper.MTPConvertPath2ID(nDrive, strPath, sbID);
                strFile = string.Format("{0}:\\{1}", nDrive, sbID);
            }
            Dictionary<string, Collection<string>> playlists = new Dictionary<string, Collection<string>>();
            MediaManagerCoreWrapper.GetAllItems(strFile, playlists);
            foreach (string strPlaylist in playlists.Keys)
            {
                command.m_Database.AddPlaylist(strPlaylist, command.m_XmHeader, playlists[strPlaylist], command.m_Owner.Dispatcher);
            }
        }

        /// <summary>
        /// Writes one playlist to the device: an MTP device gets the .pla file that Name gives, a
        /// disk player the list Name of its own playlist format, with each entry under its
        /// Category.
        /// </summary>
        private void SavePlaylist(XmlElement xmPlaylist, QueuedCommand command)
        {
            if (xmPlaylist == null)
            {
                return;
            }
            string strName = xmPlaylist.GetAttribute("Name");
            string strDrive = xmPlaylist.GetAttribute("Drive");
            int nDrive;
            string strPath;
            ShowProgress(command, true, strName);
            if (FileEx.IsMTPPath(strName, out nDrive, out strPath))
            {
                if (FileEx.Exists(strName))
                {
                    FileEx.Delete(strName);
                }
                StringBuilder sbID = new StringBuilder(256);
                MediaManagerCoreWrapper.MTPCreatePlaylist_ID(nDrive, strPath, sbID);
                MediaManagerCoreWrapper.MTPOpenPlaylist_ID(nDrive, sbID.ToString());
                foreach (XmlElement xmMedia in xmPlaylist.SelectNodes("Media"))
                {
                    int nMediaDrive;
                    string strMediaPath;
                    if (FileEx.IsMTPPath(xmMedia.GetAttribute("Location"), out nMediaDrive, out strMediaPath) && nMediaDrive == nDrive)
                    {
                        MediaManagerCoreWrapper.MTPAddPlaylistItemEx(nDrive, strMediaPath);
                    }
                }
                MediaManagerCoreWrapper.MTPSavePlayList_ID(nDrive);
                MediaManagerCoreWrapper.MTPClosePlayList_ID(nDrive);
                return;
            }
            if (string.IsNullOrEmpty(strDrive))
            {
                return;
            }
            MediaManagerCoreWrapper.CreatePlaylist(strName, strDrive[0]);
            foreach (XmlElement xmMedia in xmPlaylist.SelectNodes("Media"))
            {
                MediaManagerCoreWrapper.AddPlaylistItem(xmMedia.GetAttribute("Category"), xmMedia.GetAttribute("Location"));
            }
            MediaManagerCoreWrapper.SavePlaylist();
        }
    }
}
