/*
 * A dialog that displays a caller-supplied message through SetString and shows its OK button once
 * DispResult is called.
 */
using System;
using System.Windows.Forms;

namespace Finder
{
    public partial class SetIPAddrInfoDialog : Form
    {
        public SetIPAddrInfoDialog()
        {
            InitializeComponent();
        }

        public void DispResult()
        {
            OkBtn.Visible = true;
        }

        public void SetString(String str)
        {
            label1.Text = str;
        }
    }
}
