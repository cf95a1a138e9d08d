/*
 * Shows network nodes in a virtual, owner-drawn list with five columns: model, IP address, MAC
 * address, status and signal strength. The base list asks CreateListViewItemFromNodeInfo for rows
 * by their position in the sorted array. Each row it gets back carries tags on its status and
 * signal cells, and OnDrawSubItem later draws those tags as icons and a bar. A column click
 * becomes a signed sort code that is kept in sortOrder and in the user setting. Whenever the base
 * class refreshes, the parameterless SortMainList reads that code to rebuild the sorted array and
 * the header arrow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Linq;

using TelleVex;
using Finder.Properties;

namespace Finder
{
    internal class NodeListViewLight : ManagerBaseComponents.NodeListViewBase
    {
        /// <summary>
        /// DrawRssiSubItem picks an entry from this array by the strength index of the cell's
        /// RssiInformation, so the order of entries matters.
        /// </summary>
        private Icon[] SignalIcons = { Resources.iconSignalNone, Resources.iconSignalHigh, Resources.iconSignalMid, Resources.iconSignalLow };
        /// <summary>
        /// The status column indexes this array by the integer value of the cell's
        /// SimplifiedStatusCategory tag, so the entries must follow that enum's numeric order.
        /// </summary>
        private Icon[] NodeStatusIcons = { Resources.iconRunning, Resources.iconOnline, Resources.iconNoData, Resources.iconMaintenance, Resources.iconRestarting, Resources.iconOffline };

        /// <summary>
        /// Restores the sort code saved by the previous run. The setting defaults to 1, which sorts
        /// by model in ascending order.
        /// </summary>
        public NodeListViewLight()
        {
            this.sortOrder = Settings.Default.NodeListSortOrder;
        }

        #region Drawing Methods

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            // Subitems take the row's colour so custom-drawn text matches it. Set only when it
            // differs: under Mono setting it repaints the row, which would draw it again forever.
            if (e.SubItem.ForeColor != e.Item.ForeColor)
                e.SubItem.ForeColor = e.Item.ForeColor;
            // Only the status and signal columns are drawn by hand. Model, IP and MAC fall through
            // to default drawing at the end.
            switch (e.ColumnIndex)
            {
                case (int)ColumnIndex.Status:
                    // The tag is set by CreateListViewItemFromNodeInfo. A cell with no category
                    // tag gets default text drawing with no icon.
                    if (e.SubItem.Tag is SimplifiedStatusCategory)
                    {
                        int imageIndex = (int)e.SubItem.Tag;

                        // A category beyond the six icons is not an error: it breaks out and draws
                        // plain text instead.
                        if (imageIndex < NodeStatusIcons.Length)
                        {
                            this.DrawMyIconAndText(e, NodeStatusIcons[imageIndex]);
                            return;
                        }
                    }
                    break;
                // The signal cell is always custom drawn, even for the "-" placeholder, because
                // its tag is then an empty RssiInformation.
                case (int)ColumnIndex.Rssi:
                    this.DrawRssiSubItem(e, SignalIcons);
                    return;
            }

            // Only reached for columns with no custom drawing, or for status cells that had no
            // usable icon.
            e.DrawDefault = true;
            base.OnDrawSubItem(e);
        }

        #endregion

        /// <summary>
        /// Values must match the order in which the columns were added, because they are compared
        /// with e.ColumnIndex. Adding 1 to a value gives its sort code, for example Status 3
        /// becomes code 4.
        /// </summary>
        enum ColumnIndex
        {
            Model,
            IPAddress,
            MacAddress,
            Status,
            Rssi
        }

        /// <summary>
        /// Builds the row at the given position of actualNodeList, the sorted array, not
        /// sourceNodeList. The row's Tag holds the node's MAC address.
        /// </summary>
        protected override ListViewItem CreateListViewItemFromNodeInfo(int index)
        {
            NodeInfo node;

            ListViewItem item = null;

            try
            {
                // ElementAt throws for an index beyond the array. That throw, like any failure
                // while filling the row, lands in the catch below.
                node = actualNodeList.ElementAt(index);

                item = new ListViewItem();
                item.Tag = node.MacAddr;

                bool isDirectlyConnectedNode = node.Routing.IsDirectNode;
                
                item.Text = node.Model;
                item.SubItems.Add(node.IpAddress.ToString());
                item.SubItems.Add(node.MacAddr.ToString());

                ListViewItem.ListViewSubItem statusItem = new ListViewItem.ListViewSubItem();
                // Nodes that are not directly connected get " / " and the remote-node resource
                // text after their status.
                if (isDirectlyConnectedNode)
                    statusItem.Text = node.GetStatusString() + "   ";
                else
                    statusItem.Text = node.GetStatusString() + " / " + Resources.RemoteNode + "   ";

                statusItem.Tag = SimplifiedStatus.GetCategory(node);
                item.SubItems.Add(statusItem);

                ListViewItem.ListViewSubItem rssiItem = new ListViewItem.ListViewSubItem();
                // A missing reading, or a downlink value of 0, shows "-" and gets a fresh
                // RssiInformation as its tag. The sort below also treats a null reading as 0, so
                // these rows group with zero readings.
                if (node.Rssi == null || node.Rssi.Down == 0)
                {
                    rssiItem.Text = "-";
                    rssiItem.Tag = new RssiInformation();
                }
                else
                {
                    rssiItem.Text = node.Rssi.ToString() + "   ";
                    rssiItem.Tag = node.Rssi;
                }
                item.SubItems.Add(rssiItem);

                // Node types other than these three keep the item's default ImageIndex.
                switch (node.Type)
                {
                    case NodeType.TX:
                        item.ImageIndex = 0;
                        break;
                    case NodeType.RX:
                        item.ImageIndex = 2;
                        break;
                    case NodeType.BR:
                        item.ImageIndex = 4;
                        break;
                }
            }
            catch (Exception)
            {
                // On any failure the row still has a blank first column and four empty subitems,
                // so every column index the draw code asks for exists.
                item = new ListViewItem();
                item.Text = " ";
                item.SubItems.AddRange(new string[] { "", "", "", "" });
            }

            return item;
        }

        /// <summary>
        /// Takes the clicked zero-based column and turns it into a sort code: column plus one,
        /// negated for descending. For example, clicking IP (column 1) gives 2. Clicking it again
        /// while sortOrder is 2 gives -2. A third click compares 2 with -2, finds them unequal and
        /// returns to 2.
        /// </summary>
        protected override void SortMainList(int newSortOrder)
        {
            newSortOrder++;
            if (sortOrder == newSortOrder)
                newSortOrder *= -1;

            sortOrder = newSortOrder;
            // sortOrder must be set before this call, because HardRefresh ends in the
            // parameterless SortMainList, which reads it.
            this.HardRefresh();

            // Saved after the refresh, so any unknown code that the default branch has already
            // reset to 0 is the value stored.
            Settings.Default.NodeListSortOrder = sortOrder;
        }

        /// <summary>
        /// Rebuilds actualNodeList from sourceNodeList according to sortOrder. It also moves the
        /// header arrow to column abs(sortOrder)-1, pointing up for a positive code and down for a
        /// negative one.
        /// </summary>
        protected override void SortMainList()
        {
            IEnumerable<NodeInfo> query;
            switch (sortOrder)
            {
                #region CASE: SORT: by Model
                // Model
                case 1:
                    query = from node in sourceNodeList
                            orderby node.Model ascending
                            select node;
                    this.SetSortMarker(0, Order.Ascending);
                    break;
                case -1:
                    query = from node in sourceNodeList
                            orderby node.Model descending
                            select node;
                    this.SetSortMarker(0, Order.Descending);
                    break;
                #endregion
                #region CASE: SORT: by IP Address
                // IP Address
                case 2:
                    query = from node in sourceNodeList
                            orderby node.IpAddress ascending
                            select node;
                    this.SetSortMarker(1, Order.Ascending);
                    break;
                case -2:
                    query = from node in sourceNodeList
                            orderby node.IpAddress descending
                            select node;
                    this.SetSortMarker(1, Order.Descending);
                    break;
                #endregion
                #region CASE: SORT: by MAC Address
                // MAC Address
                case 3:
                    // MAC addresses are ordered by their 64-bit numeric value, not by their text.
                    query = from node in sourceNodeList
                            orderby node.MacAddr.i64 ascending
                            select node;
                    this.SetSortMarker(2, Order.Ascending);
                    break;
                case -3:
                    query = from node in sourceNodeList
                            orderby node.MacAddr.i64 descending
                            select node;
                    this.SetSortMarker(2, Order.Descending);
                    break;
                #endregion
                #region CASE: SORT: by Status
                // Status
                case 4:
                    // Status is ordered by GetStatusIndex, not by the category that picks the
                    // status icon.
                    query = from node in sourceNodeList
                            orderby node.GetStatusIndex() ascending
                            select node;
                    this.SetSortMarker(3, Order.Ascending);
                    break;
                case -4:
                    query = from node in sourceNodeList
                            orderby node.GetStatusIndex() descending
                            select node;
                    this.SetSortMarker(3, Order.Descending);
                    break;
                #endregion
                #region CASE: SORT: by Rssi
                // Rssi
                case 5:
                    query = from node in sourceNodeList
                            orderby (node.Rssi == null ? 0 : node.Rssi.Down) ascending
                            select node;
                    this.SetSortMarker(4, Order.Ascending);
                    break;
                case -5:
                    query = from node in sourceNodeList
                            orderby (node.Rssi == null ? 0 : node.Rssi.Down) descending
                            select node;
                    this.SetSortMarker(4, Order.Descending);
                    break;
                #endregion
                #region CASE: SORT: No sort
                // No sort
                default:
                    // Any code outside ±1..±5 keeps the source order, removes every arrow (index
                    // -1 matches no column) and resets sortOrder to 0.
                    query = sourceNodeList;
                    this.SetSortMarker(-1, Order.Ascending);
                    sortOrder = 0;
                    break;
                #endregion

            }
            // Materialises the query so the row builders index a fixed array and do not re-run the
            // sort on each lookup.
            actualNodeList = query.ToArray<NodeInfo>();
        }

        /// <summary>
        /// Returns the first node in SelectedIndices order, or null when nothing is selected.
        /// </summary>
        public NodeInfo GetSelectedNodeInfo()
        {
            return GetSelectedNodes().FirstOrDefault();
        }
    }
}
