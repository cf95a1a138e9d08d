/*
 * Gives the node list its shared behaviour as a ListView in virtual mode, whose rows are built on
 * request and never stored as items. Callers hand in nodes through UpdateNodeInfoArray, which
 * keeps them in sourceNodeList and sets the list size. Refresh then asks the derived class to sort
 * them into actualNodeList, from which CreateListViewItemFromNodeInfo builds rows by index. Those
 * rows pass through a small cache filled in OnCacheVirtualItems and read in OnRetrieveVirtualItem.
 * The protected draw helpers lay out a 16-pixel icon, an optional signal bar and text that is cut
 * off to fit. SetSortMarker sets the arrows in the native header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

using TelleVex;

namespace ManagerBaseComponents
{
    public abstract class NodeListViewBase : ListView
    {
        /// <summary>
        /// The array exactly as last passed to UpdateNodeInfoArray. Rows are never read from it
        /// directly.
        /// </summary>
        protected NodeInfo[] sourceNodeList;
        /// <summary>
        /// The sorted copy that row indices, selections and GetSelectedNodes all refer to. It is
        /// replaced by each sort.
        /// </summary>
        protected NodeInfo[] actualNodeList;

        
        /// <summary>
        /// Signed sort code kept by the derived class. Its magnitude picks the column and its sign
        /// picks the direction.
        /// </summary>
        protected int sortOrder;
        protected enum Order { Ascending = 1, Descending = 2 }
        
        /// <summary>
        /// Rows built for the range given by the last cache request. lvCacheStart is the list index
        /// of the first one. Refresh sets the cache to null so rows are rebuilt after a sort.
        /// </summary>
        protected ListViewItem[] lvCache;
        protected int lvCacheStart;

        /// <summary>
        /// Virtual mode means the control asks for each row as needed. Owner draw routes cell
        /// painting through OnDrawSubItem, and double buffering reduces flicker from repainting.
        /// </summary>
        public NodeListViewBase()
            : base()
        {
            this.DoubleBuffered = true;
            this.OwnerDraw = true;
            this.VirtualMode = true;
        }

        protected abstract ListViewItem CreateListViewItemFromNodeInfo(int index);

        /// <summary>
        /// Replaces the node array and redraws. A first call, a change in node count or a true
        /// hardRefresh clears the selection and re-sorts. Otherwise the list is re-sorted only when
        /// nothing is selected.
        /// </summary>
        public void UpdateNodeInfoArray(NodeInfo[] nodes, bool hardRefresh)
        {
            bool forceRefresh = hardRefresh;

            if (sourceNodeList == null)
                forceRefresh = true;
            else if (sourceNodeList.Length != nodes.Length)
                forceRefresh = true;

            sourceNodeList = nodes;

            try
            {
                // Going through 0 sets the size again even when the count has not changed. Any
                // exception from setting the size is ignored, and the refresh below still runs.
                if(forceRefresh)
                    VirtualListSize = 0;
                VirtualListSize = sourceNodeList.Length;
            }
            catch
            {
            }

            if (forceRefresh)
                HardRefresh(); // need to refresh icons and images
            else
                Refresh();
        }

        /// <summary>
        /// Fills the cell with the highlight colour only while the list has focus. A selected row
        /// in an unfocused list gets the normal background.
        /// </summary>
        protected void DrawMyBackground(DrawListViewSubItemEventArgs e)
        {
            if (e.Item.Selected && this.Focused)
            {
                e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
            }
            else
            {
                e.DrawBackground();
            }
        }


        /// <summary>
        /// A cell narrower than 24 pixels (a 16-pixel icon plus 8) falls back to default drawing.
        /// Wider cells get the icon at the top left and the text starting 16 pixels in.
        /// </summary>
        protected void DrawMyIconAndText(DrawListViewSubItemEventArgs e, Icon icon)
        {
            if (e.Bounds.Width < (16 + 8))
            {
                e.DrawDefault = true;
                return;
            }

            this.DrawMyBackground(e);
            e.Graphics.DrawIcon(icon, new Rectangle(e.Bounds.Left, e.Bounds.Top, 16, 16));
            using (var textBrush = new SolidBrush(e.SubItem.ForeColor))
                this.drawLimitedSubitemString(e, e.Item.Selected && this.Focused ? SystemBrushes.HighlightText : textBrush);
        }

        /// <summary>
        /// With fewer than 24 pixels the cell gets default drawing. A tag that is not
        /// RssiInformation draws icon 0 with no bar.
        /// </summary>
        protected void DrawRssiSubItem(DrawListViewSubItemEventArgs e, Icon[] signalIcons)
        {
            if (e.Bounds.Width < (16 + 8))
            {
                e.DrawDefault = true;
                return;
            }

            int signalStrength = 0;
            double dlRatio = 0.0;
            if (e.SubItem.Tag is RssiInformation)
            {
                RssiInformation rssiInfo = (RssiInformation)e.SubItem.Tag;
                signalStrength = rssiInfo.GetSimpleStrengthIndex();
                dlRatio = rssiInfo.DownlinkRatio;
            }

            Rectangle rectIcon = new Rectangle(e.Bounds.Left, e.Bounds.Top, 16, 16);
            e.Graphics.DrawIcon(signalIcons[signalStrength], rectIcon);

            Rectangle rect = new Rectangle(e.Bounds.Left + 16, e.Bounds.Top, e.Bounds.Width - 16, e.Bounds.Height);
            if (dlRatio > 0.0)
            {
                // The bar covers the given fraction of the space to the right of the icon. For
                // example, a 116-pixel cell leaves 100 pixels, and a ratio of 0.4 gives cx 40: a
                // bar 39 pixels wide, starting 1 pixel in and 2 pixels down.
                int cx = (int)Math.Floor(rect.Width * dlRatio);

                // The gradient runs across the full 100-pixel area, not only the bar, so a short
                // bar shows mostly the lime end.
                LinearGradientBrush brush = new LinearGradientBrush(
                    rect, Color.FromKnownColor(KnownColor.Lime), Color.FromKnownColor(KnownColor.White),
                    LinearGradientMode.Horizontal);
                
                rect = new Rectangle(rect.Left + 1, rect.Top + 2, cx - 1, rect.Height - 2);
                e.Graphics.FillRectangle(brush, rect);
                
                brush.Dispose();
            }
			using (var textBrush = new SolidBrush(e.SubItem.ForeColor))
				this.drawLimitedSubitemString(e, textBrush);
        }

        /// <summary>
        /// Draws the text right of the 16-pixel icon area, vertically centred and on a single line.
        /// If it is too wide, the loop tries shorter prefixes with "..." added, starting at length
        /// minus 2. It keeps the first one that fits, and if none does it ends with the first
        /// character plus "...". Text of two characters or fewer skips the loop and is drawn as it
        /// is.
        /// </summary>
        protected void drawLimitedSubitemString(DrawListViewSubItemEventArgs e, Brush textBrush)
        {
            float strWidth = e.Graphics.MeasureString(e.SubItem.Text, this.Font).Width;

            int width = e.Bounds.Width - 16;
            Rectangle rect = new Rectangle(e.Bounds.Left + 16, e.Bounds.Top, width, e.Bounds.Height);
            StringFormat style = new StringFormat(StringFormatFlags.NoWrap);
            style.LineAlignment = StringAlignment.Center;
            style.Alignment = StringAlignment.Near;

            string itemText = e.SubItem.Text;

            if (width < strWidth)
            {
                int cutIndex;
                for (cutIndex = e.SubItem.Text.Length - 2; cutIndex > 0; cutIndex--)
                {
                    itemText = e.SubItem.Text.Substring(0, cutIndex);
                    itemText += "...";
                    strWidth = e.Graphics.MeasureString(itemText, this.Font).Width;

                    if (strWidth < width)
                    {
                        break;
                    }
                }
            }
            
            e.Graphics.DrawString(itemText, this.Font, textBrush, rect, style);
        }

        /// <summary>
        /// OwnerDraw also applies to headers. Handing them back to default drawing keeps the native
        /// look, including the sort arrows.
        /// </summary>
        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        /// <summary>
        /// Clears both arrow flags on each column, then sets an up arrow (Ascending) or a down
        /// arrow on the column at index. An index matching no column, such as -1, leaves no arrow.
        /// It does nothing before the window handle exists, or on Windows versions before 5.
        /// </summary>
        protected void SetSortMarker(int index, Order order)
        {
            if (this.IsHandleCreated)
            {
                if (Environment.OSVersion.Version.Major >= 5)
                {
                    IntPtr header = Win32ApiHelper.SendMessage(this.Handle, (int)Win32ApiHelper.ListViewMessage.GetHeader, 0, 0);
                    for (int i = 0; i < Columns.Count; i++)
                    {
                        Win32ApiHelper.HeaderItem item = new Win32ApiHelper.HeaderItem();
                        item.Mask = Win32ApiHelper.HeaderItemMask.Format;

                        Win32ApiHelper.SendMessage(header, (int)Win32ApiHelper.HeaderMessage.GetItem, i, ref item);
                        item.Format &=
                            ~(Win32ApiHelper.ListViewColumnFormat.SortDown |
                            Win32ApiHelper.ListViewColumnFormat.SortUp);

                        if (i == index)
                        {
                            if (order == Order.Ascending)
                            {
                                item.Format |= Win32ApiHelper.ListViewColumnFormat.SortUp;
                            }
                            else
                            {
                                item.Format |= Win32ApiHelper.ListViewColumnFormat.SortDown;
                            }
                        }

                        Win32ApiHelper.SendMessage(header, (int)Win32ApiHelper.HeaderMessage.SetItem, i, ref item);
                    }
                }
            }
        }
        
        private delegate void SetVirtualListSizeCallback(int i);
        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through Invoke,
        /// which waits until the UI thread has set the size.
        /// </summary>
        public void SetVirtualListSize(int i)
        {
            if (this.InvokeRequired)
            {
                var d = new SetVirtualListSizeCallback(SetVirtualListSize);
                this.Invoke(d, new object[] { i });
            }
            else
            {
                this.VirtualListSize = i;
                return;
            }
        }

        protected override void OnCacheVirtualItems(CacheVirtualItemsEventArgs e)
        {
            // A request that starts where the cache starts, and ends no later than lvCacheStart
            // plus the cache length, keeps the existing rows.
            if (lvCache != null
                && e.StartIndex == lvCacheStart
                && e.EndIndex <= (lvCacheStart + lvCache.Length))
                return;

            lvCacheStart = e.StartIndex;
            // The range is inclusive: start 10 and end 19 give 10 rows, for indices 10 to 19.
            int cacheSize = e.EndIndex - lvCacheStart + 1;

            lvCache = new ListViewItem[cacheSize];

            for (int i = 0; i < cacheSize; i++)
            {
                lvCache[i] = CreateListViewItemFromNodeInfo(i + lvCacheStart);
            }
        }

        protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs e)
        {
            if (lvCache != null
                && e.ItemIndex >= lvCacheStart
                && e.ItemIndex < (lvCacheStart + lvCache.Length))
            {
                // A hit returns the cached row. A miss builds a new row and does not add it to the
                // cache.
                e.Item = lvCache[e.ItemIndex - lvCacheStart];
            }
            else
            {
                e.Item = CreateListViewItemFromNodeInfo(e.ItemIndex);
            }
        }

        /// <summary>
        /// In virtual mode a range selection such as shift-click arrives through this event.
        /// Forwarding it lets SelectedIndexChanged handlers see those changes too.
        /// </summary>
        protected override void OnVirtualItemsSelectionRangeChanged(ListViewVirtualItemsSelectionRangeChangedEventArgs e)
        {
            this.OnSelectedIndexChanged(e);

            base.OnVirtualItemsSelectionRangeChanged(e);
        }
        
        /// <summary>
        /// Maps each selected index into actualNodeList, so the result follows the current sort, in
        /// SelectedIndices order.
        /// </summary>
        public NodeInfo[] GetSelectedNodes()
        {
            IEnumerable<NodeInfo> query = from indice in SelectedIndices.Cast<int>() select actualNodeList.ElementAt<NodeInfo>(indice);
            return query.ToArray<NodeInfo>();
        }

        public void SelectAllItems()
        {
            // Selects every row one index at a time. Focus then follows, because DrawMyBackground
            // highlights selected rows only while the list is focused.
            int count = actualNodeList.Count<NodeInfo>();
            SelectedIndexCollection indices = this.SelectedIndices;

            indices.Clear();
            for(int i = 0; i < count ; i++)
            {
                indices.Add(i);
            }

            this.Focus();
        }

        /// <summary>
        /// Focuses the list, as SelectAllItems does, so later selections are drawn highlighted.
        /// </summary>
        public void UnselectAllItems()
        {
            this.SelectedIndices.Clear();

            this.Focus();
        }

        public override void Refresh()
        {
            // Do not sort while user is selecting items, or order will be changed.
            if (this.SelectedIndices.Count == 0)
                this.SortMainList();
            // Dropping the cache makes every row rebuild from the current actualNodeList, which
            // the sort above may just have replaced.
            this.lvCache = null;
            base.Refresh();
        }

        /// <summary>
        /// Clearing the selection first makes the sort in Refresh run no matter what the user had
        /// selected.
        /// </summary>
        public void HardRefresh()
        {
            this.SelectedIndices.Clear();
            this.Refresh();
        }

        protected abstract void SortMainList(int newSortOrder);
        protected abstract void SortMainList();

        /// <summary>
        /// Passes the zero-based column index on. The derived class decides how repeated clicks on
        /// a column switch the direction.
        /// </summary>
        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            this.SortMainList(e.Column); // Sort all list
        }
    }
}
