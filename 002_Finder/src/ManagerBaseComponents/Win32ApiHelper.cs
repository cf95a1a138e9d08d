/*
 * Defines list-view and header control message ids, flag enums and a header item struct for use
 * with SendMessage. The HeaderItem struct is passed by reference so the control can read it and
 * fill it in.
 */
using System;
using System.Runtime.InteropServices;

namespace ManagerBaseComponents
{
    class Win32ApiHelper
    {
        public enum ListViewMessage : int
        {
            /// <summary>
            /// Each list-view message is an offset from this base; for example, GetHeader is 0x1000
            /// + 31 = 0x101F.
            /// </summary>
            First = 0x1000,

            SetSelectedColumn = First + 140,
            GetSelectedColumn = First + 174,
            GetHeader = First + 31,
        }


        public enum HeaderMessage : int
        {
            First = 0x1200,

            /// <summary>
            /// A and W are the ANSI and Unicode forms of each message. GetItem and SetItem alias
            /// the W forms because the marshaling below uses CharSet.Unicode for the struct's Text.
            /// </summary>
            GetItemA = First + 3,
            GetItemW = First + 11,
            GetItem = GetItemW,

            SetItemA = First + 4,
            SetItemW = First + 12,
            SetItem = SetItemW
        }

        /// <summary>
        /// The mask bits say which HeaderItem fields the control should read or fill. Height shares
        /// Width's bit because both map to the same CXY field.
        /// </summary>
        [Flags]
        public enum HeaderItemMask : uint
        {
            Width = 0x1,
            Height = Width,
            Text = 0x2,
            Format = 0x4,
            LParam = 0x8,
            Bitmap = 0x0010,
            Image = 0x0020,
            DISetItem = 0x0040,
            Order = 0x0080,
            Filter = 0x0100,
            State = 0x0200
        }

        [Flags]
        public enum ListViewColumnFormat : int
        {
            /// <summary>
            /// Left is zero, so it can't be tested as a set bit; mask with JustifyMask and compare
            /// the result instead.
            /// </summary>
            Left = 0x0000,  // same as LVCFMT_LEFT
            Right = 0x0001,  // same as LVCFMT_RIGHT
            Center = 0x0002,  // same as LVCFMT_CENTER
            JustifyMask = 0x0003,  // Same as LVCFMT_JUSTIFYMASK
            RightToLeftReading = 0x0004,
            Bitmap = 0x2000, // bitmap_format
            String = 0x4000,
            OwnerDraw = 0x8000,
            Image = 0x0800,  // bitmap on right side
            BitmapOnRight = 0x1000,  // bitmap on right side when LVCFMT_IMAGE
            SortUp = 0x0400,  // column has been sorted ascending
            SortDown = 0x0200,  // column has been sorted descending
            CheckBox = 0x0040,
            Checked = 0x0080,
            FixedWidth = 0x0100,
            SplitButton = 0x1000000,      // column is a split button
        }

        /// <summary>
        /// The field order and types follow the native header item layout, which C# structs keep
        /// sequential by default. Reordering or retyping fields breaks marshaling.
        /// </summary>
        public struct HeaderItem
        {
            public HeaderItemMask Mask;
            public int CXY;                          // column width
            public string Text;
            public IntPtr Bitmap;
            public int TextMax;
            public ListViewColumnFormat Format;
            public int LParam;
            public int ImageIndex;
            public int OrderIndex;
            public uint Type;
            public IntPtr Filter;
            public uint State;
        }

        private class NativeMethods
        {
            [DllImport("USER32.DLL", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
            public static extern IntPtr SendMessageW(IntPtr hwnd, int msg, int wParam, int lParam);
            /// <summary>
            /// The entry point is spelled without a suffix, but with CharSet.Unicode and no exact
            /// spelling the runtime resolves it to SendMessageW.
            /// </summary>
            [DllImport("USER32.DLL", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
            public static extern IntPtr SendMessageW(IntPtr hwnd, int msg, int wParam, ref HeaderItem lParam);
        }

        public static IntPtr SendMessage(IntPtr hwnd, int msg, int wParam, int lParam)
        {
            return NativeMethods.SendMessageW(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// The ref parameter lets values the control writes into the struct reach the caller.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hwnd, int msg, int wParam, ref HeaderItem lParam)
        {
            return NativeMethods.SendMessageW(hwnd, msg, wParam, ref lParam);
        }

        /// <summary>
        /// Window message sent when the right mouse button is released.
        /// </summary>
        public static int WM_RBUTTONUP = 0x0205;
    }
}
