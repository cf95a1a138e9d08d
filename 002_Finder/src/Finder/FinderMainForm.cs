/*
 * Shows nodes found on the network in a list, and lets the user open a node's web page or start
 * setting its IP address. Received information packets go into MasterNodeList. Its added-node
 * event queues repeating node-list queries on TheScheduler. Packets, added nodes, a 10-second
 * timer and F5 all refresh the list view with online nodes only, marshalling onto the UI thread
 * when needed. Menu items are enabled for each selection by matching the node's address against
 * two IpAddressMap lists. Window size and location are kept in application settings and restored
 * on load.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TelleVex.Scheduler;
using TelleVex.MiraRia;
using TelleVex;
using System.Linq;

namespace Finder
{
    public class FinderMainForm : Form
    {
        /// <summary>
        /// Matches UpdateNodeListView's signature so the method can pass itself to Invoke when
        /// called from a non-UI thread.
        /// </summary>
        private delegate void MainFormOperationDelegate(bool forceFlag);

        /// <summary>
        /// Bits combine, so CheckIpAddrRange can return both WebInterface and SetIpAddr (value 3)
        /// for one node.
        /// </summary>
        [FlagsAttribute]
        private enum MenuEnableFlags
        {
            None = 0
            ,WebInterface = 1
            ,SetIpAddr = 2
        };


        private TelleVex.InformationPacketListener myInfoPacketListener;
        protected NodeInfoCollection MasterNodeList;
        protected SxsScheduler TheScheduler;
        /// <summary>
        /// Time of the last list refresh; updateTimer_Tick compares against it to skip a timer
        /// refresh when packets caused one recently.
        /// </summary>
        protected DateTime lastUpdateView;
        /// <summary>
        /// Networks in which a node's web interface may be opened; reloaded whenever the listener
        /// reports an address change.
        /// </summary>
        protected IpAddressMap directAccessIpMap;
        /// <summary>
        /// Networks whose addresses enable the Set IP menu item for a direct node.
        /// </summary>
        protected IpAddressMap undefinedIpMap;

        private System.ComponentModel.IContainer components = null;
        private NodeListViewLight finderNodeListView;
        private System.Windows.Forms.ColumnHeader colModel;
        private System.Windows.Forms.ColumnHeader colIpaddr;
        private System.Windows.Forms.ColumnHeader colMacAddr;
        private System.Windows.Forms.ColumnHeader colRssi;
        private System.Windows.Forms.ImageList NodesImageList;
        private System.Windows.Forms.Timer forceUpdateTimer;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.MenuStrip finderMainMenu;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem nodeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem webInterfaceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem setAnIPAddressToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;

        public FinderMainForm()
        {
            // Created before InitializeComponent and the listener, because the list view is seeded
            // from it and packet events write into it.
            MasterNodeList = new NodeInfoCollection();
            lastUpdateView = DateTime.Now;
            TheScheduler = new SxsScheduler();
            TheScheduler.StartProcess(2);

            directAccessIpMap = new IpAddressMap();
            directAccessIpMap.LoadDirectAccessableList();

            undefinedIpMap = new IpAddressMap();
            undefinedIpMap.Records.Add(new IpAddressRecord(IPAddressV4.Parse("169.254.0.0"), IPAddressV4.Parse("255.255.0.0")));
            undefinedIpMap.Records.Add(new IpAddressRecord(new IPAddressV4(0u), new IPAddressV4(UInt32.MaxValue)));
            undefinedIpMap.Records.Add(new IpAddressRecord(IPAddressV4.Parse("127.0.0.0"), IPAddressV4.Parse("255.0.0.0")));

            InitializeComponent();

            Icon = Finder.Properties.Resources.Finder3i;
            Text = VersionInfo.ApplicationTitle;
     
            finderNodeListView.UpdateNodeInfoArray( MasterNodeList.ToArray(), true);

            // Subscribed before the packet handler is attached, so nodes added from received
            // packets get their tag and query job.
            MasterNodeList.NodeInfoAddedEvent += MasterNodeList_OnNewNodeAdded;

            // On failure only a message is shown; construction goes on and the handlers below are
            // still attached.
            if (InformationPacketListenerFactory.CreateStartedListener(out myInfoPacketListener) != InformationPacketListenerResult.OK)
            {
                MessageBox.Show( Finder.Properties.Resources.SocketOpenFailedMessage, Finder.Properties.Resources.SocketOpenFailedTitle,MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            myInfoPacketListener.informationPacketReceiveEvent += OnInformationPacketReceive;
            myInfoPacketListener.ListenerAddressChangeReportEvent += myInfoPacketListener_ListenerAddressChangeReportEvent;
            MasterNodeList.StartBackgroundService(1000 * 2);
            // The timer is left disabled by InitializeComponent; enabling it last means the first
            // tick comes after all the setup above.
            forceUpdateTimer.Enabled = true;
        }

        void myInfoPacketListener_ListenerAddressChangeReportEvent(object sender, EventArgs e)
        {
            // Reloads the direct-access networks so web-interface enabling follows the listener's
            // new address.
            directAccessIpMap.LoadDirectAccessableList(2);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox1 box = new AboutBox1();
            box.ShowDialog();
            // ShowDialog does not dispose a form, so it is disposed here once the user closes it.
            box.Dispose();
        }

        #region WEB interface

        private void OpenWebInterface()
        {
            try
            {
                NodeInfo selNode = finderNodeListView.GetSelectedNodeInfo();
                if (selNode == null)
                {
                    return;
                }

                // Checked again because double-click and Enter reach this method whether or not
                // the menu item is enabled.
                if ((selNode.Routing.IsDirectNode == false)
                    || ((CheckIpAddrRange(selNode) & MenuEnableFlags.WebInterface) ==  MenuEnableFlags.None))
                {
                    return;
                }

                // Opens the node's address as an http URL with the system's default handler; any
                // exception is shown in a message box.
                System.Diagnostics.Process.Start("http://" + selNode.IpAddress.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Finder.Properties.Resources.WebOpenFailed);
            }
        }

        private void nodeListView_DoubleClick(object sender, EventArgs e)
        {
           OpenWebInterface();
        }

        private void nodeListView_KeyDown(object sender, KeyEventArgs e)
        {
            switch(e.KeyCode)
            {
                case Keys.Enter:
                    e.Handled = true;
                    OpenWebInterface();
                    break;
                case Keys.F5:
                    e.Handled = true;
                    // F5 refreshes with forceFlag true; packet-driven and timer refreshes pass
                    // false.
                    UpdateNodeListView(true);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region ListView update

        protected override void OnClosing(CancelEventArgs e)
        {
            // The timer and background service are stopped and the handlers unhooked before the
            // listener stops, so no refresh is started against the closing form.
            forceUpdateTimer.Enabled = false;
            MasterNodeList.ShutdownBackgroundService();
            MasterNodeList.NodeInfoAddedEvent -= MasterNodeList_OnNewNodeAdded;
            myInfoPacketListener.informationPacketReceiveEvent -= OnInformationPacketReceive;
            myInfoPacketListener.StopListen();

            // The size was written to settings in OnResizeEnd; Save here persists it together with
            // the location.
            Properties.Settings.Default.MainWindowLocation = Location;
            Properties.Settings.Default.Save();

            base.OnClosing(e);
        }

        public void OnInformationPacketReceive(object sender, InformationPacketEventArgs e)
        {
            MasterNodeList.UpdateItem(e.InformationPacketData);
            // May be called off the UI thread; UpdateNodeListView marshals the view update itself.
            UpdateNodeListView(false);
        }

        void MasterNodeList_OnNewNodeAdded(object sender, NodeInfoUpdateEventArgs e)
        {
            foreach ( NodeInfo n in e.Nodes)
            {
                // The tag is set on every new node, skipped ones included, because
                // AddToGetNodeListQueue returns without queuing when the tag is not an
                // ExtraNodeInfo.
                n.Tag = new ExtraNodeInfo();

                //IF Not Master and Remote Slave
                //Not get NodeList
                if (n.Routing.IsRemoteNode && (n.Type == NodeType.RX))
                {
                    continue;
                }
                switch (n.Type)
                {
                    case NodeType.TX:
                    case NodeType.RX:
                    case NodeType.BR:
                    case NodeType.StaticEntry:
                        // Static nodes are not queued here; other TX, RX, BR and StaticEntry nodes
                        // get a repeating node-list query.
                        if (n.Routing.IsStaticNode == false)
                        {
                            AddToGetNodeListQueue(n);
                        }
                        break;
                    default:
                        break;
                }
            }
            UpdateNodeListView(false);
        }

        /// <summary>
        /// Keeps one repeating GetNodeList job per node in its ExtraNodeInfo. A later call for the
        /// same node requeues that job to run now instead of adding a duplicate.
        /// </summary>
        protected void AddToGetNodeListQueue(NodeInfo node)
        {
            ExtraNodeInfo extraInfo = node.Tag as ExtraNodeInfo;
            if (extraInfo == null)
            {
                return;
            }

            var job = extraInfo.GetNodeListJob;
            if (job == null)
            {
                GetNodeList cmd = new GetNodeList(node);
                int Priority = Finder.Properties.Settings.Default.JobPriority_DataDefault; //Lowest Prio
                if (node.Type == NodeType.TX)
                {
                    Priority = Finder.Properties.Settings.Default.JobPriority_DataMaster;
                }
                // Checked after the TX case, so a static TX node ends up with the static priority.
                if (node.Routing.IsStaticNode) //First
                {
                    Priority = Finder.Properties.Settings.Default.JobPriority_DataStatic;
                }

                job = new MiraRiaJob(Priority, cmd);

                cmd.UpdateNodeInformationEvent += MasterNodeList.GetNodeList_Callback;

                job.RepeatInterval = Finder.Properties.Settings.Default.NodeListQueryInterval;

                TheScheduler.AddNewJob(job);
                extraInfo.GetNodeListJob = job;
            }
            else
            {
                job.RunTime = DateTime.Now;
                job.State = SxsJobState.Queued;
            }
        }


        /// <summary>
        /// Callable from any thread: off the UI thread it re-enters itself through a synchronous
        /// Invoke. An ObjectDisposedException from a form closing mid-call is ignored.
        /// </summary>
        public void UpdateNodeListView(bool forceFlag)
        {
            // Returns before the handle exists or while disposing, because Invoke needs a live
            // window handle.
            if (IsHandleCreated == false || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    MainFormOperationDelegate synchronousUpdate = new MainFormOperationDelegate(UpdateNodeListView);
                    Invoke(synchronousUpdate, new object[] { forceFlag });
                }
                catch (ObjectDisposedException)
                {
                }
            }
            else
            {
                lastUpdateView = DateTime.Now;

                // Only online nodes are shown; offline entries stay in MasterNodeList.
                var onlineNodes = from node in MasterNodeList
                                  where node.Routing.IsOnline == true
                                  select node;
                finderNodeListView.UpdateNodeInfoArray(onlineNodes.ToArray(),
                       forceFlag);
            }
        }

        #endregion

        #region Inner controls

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // Example: if the last refresh was 4 s ago the tick does nothing, and if it was 12 s
            // ago it refreshes. With no packets the view is redrawn within about 20 s.
            if (lastUpdateView.AddSeconds(10) < DateTime.Now)
            {
                UpdateNodeListView(false);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void webInterfaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenWebInterface();
        }

        private void finderNodeListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            NodeInfo selNode = finderNodeListView.GetSelectedNodeInfo();
            var flags = CheckIpAddrRange(selNode);
            // A null selection yields None, which disables both items.
            setAnIPAddressToolStripMenuItem.Enabled = ((flags & MenuEnableFlags.SetIpAddr) > 0);
            webInterfaceToolStripMenuItem.Enabled = ((flags & MenuEnableFlags.WebInterface) > 0);
        }

        /// <summary>
        /// Example: a direct node whose address is in undefinedIpMap but not in directAccessIpMap
        /// returns SetIpAddr only. A non-direct node returns None whatever its address.
        /// </summary>
        private MenuEnableFlags CheckIpAddrRange(NodeInfo selNode)
        {
            if (selNode == null)
            {
                return MenuEnableFlags.None;
            }
            if (selNode.Routing.IsDirectNode == false)
            {
                return MenuEnableFlags.None;
            }

            MenuEnableFlags returnFlags = MenuEnableFlags.None;
            if (undefinedIpMap.IsInListedNetwork(selNode.IpAddress))
            {
                returnFlags = returnFlags | MenuEnableFlags.SetIpAddr;
            }
            if (directAccessIpMap.IsInListedNetwork(selNode.IpAddress))
            {
                returnFlags = returnFlags | MenuEnableFlags.WebInterface;
            }
            return returnFlags;
        }

        private void setAnIPAddressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            NodeInfo selNode = finderNodeListView.GetSelectedNodeInfo();
            // Passes TheScheduler, so the dialog's set-IP jobs go into the same scheduler as the
            // node-list queries.
            IPAddressSetDialog newSetIPDlg = new IPAddressSetDialog(selNode, TheScheduler);
            newSetIPDlg.ShowDialog();
            newSetIPDlg.Dispose();
            finderNodeListView.SelectedIndices.Clear();        
        }

        /// <summary>
        /// True if the point lies inside any screen's working area, edges included; keeps a saved
        /// location that is off every screen from being restored.
        /// </summary>
        private bool IsOnscreen(Point p)
        {
            Screen[] AllScreens = Screen.AllScreens;

            for (int i = 0; i <= AllScreens.GetUpperBound(0); i++)
            {
                if (p.X >= AllScreens[i].WorkingArea.Left)
                {
                    if (p.X <= AllScreens[i].WorkingArea.Right)
                    {
                        if (p.Y >= AllScreens[i].WorkingArea.Top)
                        {
                            if (p.Y <= AllScreens[i].WorkingArea.Bottom)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        #endregion

 
         protected override void OnLoad(EventArgs e)
         {
            base.OnLoad(e);

            this.Size = Properties.Settings.Default.MainWindowSize;
            Point def = new Point(0, 0);
            // A saved location of (0,0) is treated as no saved position, and Windows chooses where
            // to place the form.
            if (def.Equals(Properties.Settings.Default.MainWindowLocation))
            {
                StartPosition = FormStartPosition.WindowsDefaultLocation;
            }
            else if (IsOnscreen(Properties.Settings.Default.MainWindowLocation))
            {
                Location = Properties.Settings.Default.MainWindowLocation;
                StartPosition = FormStartPosition.Manual;
            }
            else
            {
                // The saved position is on no screen, so it is reset and Windows picks the
                // location.
                Location = new Point(0, 0);
                StartPosition = FormStartPosition.WindowsDefaultLocation;
            }
        }





        protected override void OnResizeEnd(EventArgs e)
        {      
           // Stored only in memory here; written out by Save in OnClosing.
           Properties.Settings.Default.MainWindowSize = this.Size;
            
            base.OnResizeEnd(e);
        }

        private void FinderMainForm_Activated(object sender, EventArgs e)
        {
           this.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The timer interval is 10000 ms, matching the 10-second check in updateTimer_Tick, and
        /// the timer stays disabled until the constructor enables it. The list is a virtual,
        /// owner-drawn detail view with single selection.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FinderMainForm));
            this.NodesImageList = new System.Windows.Forms.ImageList(this.components);
            this.forceUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.finderMainMenu = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.webInterfaceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setAnIPAddressToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.finderNodeListView = new NodeListViewLight();
            this.colModel = new System.Windows.Forms.ColumnHeader();
            this.colIpaddr = new System.Windows.Forms.ColumnHeader();
            this.colMacAddr = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.colRssi = new System.Windows.Forms.ColumnHeader();
            this.finderMainMenu.SuspendLayout();
            this.SuspendLayout();

            this.NodesImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("NodesImageList.ImageStream")));
            this.NodesImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.NodesImageList.Images.SetKeyName(0, "tx");
            this.NodesImageList.Images.SetKeyName(1, "tx_off");
            this.NodesImageList.Images.SetKeyName(2, "rx");
            this.NodesImageList.Images.SetKeyName(3, "rx_off");
            this.NodesImageList.Images.SetKeyName(4, "br");
            this.NodesImageList.Images.SetKeyName(5, "br_off");

            this.forceUpdateTimer.Interval = 10000;
            this.forceUpdateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);

            resources.ApplyResources(this.finderMainMenu, "finderMainMenu");
            this.finderMainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.nodeToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.finderMainMenu.Name = "finderMainMenu";

            resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";

            resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);

            resources.ApplyResources(this.nodeToolStripMenuItem, "nodeToolStripMenuItem");
            this.nodeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.webInterfaceToolStripMenuItem,
            this.setAnIPAddressToolStripMenuItem});
            this.nodeToolStripMenuItem.Name = "nodeToolStripMenuItem";

            resources.ApplyResources(this.webInterfaceToolStripMenuItem, "webInterfaceToolStripMenuItem");
            this.webInterfaceToolStripMenuItem.Name = "webInterfaceToolStripMenuItem";
            this.webInterfaceToolStripMenuItem.Click += new System.EventHandler(this.webInterfaceToolStripMenuItem_Click);

            resources.ApplyResources(this.setAnIPAddressToolStripMenuItem, "setAnIPAddressToolStripMenuItem");
            this.setAnIPAddressToolStripMenuItem.Name = "setAnIPAddressToolStripMenuItem";
            this.setAnIPAddressToolStripMenuItem.Click += new System.EventHandler(this.setAnIPAddressToolStripMenuItem_Click);

            resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";

            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);

            resources.ApplyResources(this.finderNodeListView, "finderNodeListView");
            this.finderNodeListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colModel,
            this.colIpaddr,
            this.colMacAddr,
            this.colStatus,
            this.colRssi});
            this.finderNodeListView.FullRowSelect = true;
            this.finderNodeListView.MultiSelect = false;
            this.finderNodeListView.Name = "finderNodeListView";
            this.finderNodeListView.OwnerDraw = true;
            this.finderNodeListView.ShowGroups = false;
            this.finderNodeListView.SmallImageList = this.NodesImageList;
            this.finderNodeListView.UseCompatibleStateImageBehavior = false;
            this.finderNodeListView.View = System.Windows.Forms.View.Details;
            this.finderNodeListView.VirtualMode = true;
            this.finderNodeListView.SelectedIndexChanged += new System.EventHandler(this.finderNodeListView_SelectedIndexChanged);
            this.finderNodeListView.DoubleClick += new System.EventHandler(this.nodeListView_DoubleClick);
            this.finderNodeListView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.nodeListView_KeyDown);

            resources.ApplyResources(this.colModel, "colModel");
            resources.ApplyResources(this.colIpaddr, "colIpaddr");
            resources.ApplyResources(this.colMacAddr, "colMacAddr");
            resources.ApplyResources(this.colStatus, "colStatus");
            resources.ApplyResources(this.colRssi, "colRssi");

            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.finderNodeListView);
            this.Controls.Add(this.finderMainMenu);
            this.MainMenuStrip = this.finderMainMenu;
            this.Name = "FinderMainForm";
            this.Activated += new System.EventHandler(this.FinderMainForm_Activated);
            this.finderMainMenu.ResumeLayout(false);
            this.finderMainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

    }
}
