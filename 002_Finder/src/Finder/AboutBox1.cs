/*
 * Builds a fixed-size About dialog entirely in code: a 64×64 resource picture at the top left, a
 * label with the application title and a "Version" line beside it, and an OK button below. It
 * opens centred on its parent and stays out of the taskbar.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Finder
{
    /// <summary>
    /// Help → About: the application's title and version, its picture and an OK button.
    /// </summary>
    public class AboutBox1 : Form
    {
        public AboutBox1()
        {
            PictureBox picture = new PictureBox();
            picture.Image = Properties.Resources.Finder3p;
            picture.SizeMode = PictureBoxSizeMode.CenterImage;
            picture.SetBounds(12, 12, 64, 64);

            Label title = new Label();
            title.Name = "titleLabel";
            title.Text = VersionInfo.ApplicationTitle + "\r\nVersion " + VersionInfo.ApplicationVersion;
            title.SetBounds(88, 12, 200, 64);

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.SetBounds(213, 88, 75, 23);

            Text = "About " + VersionInfo.ApplicationTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 123);
            // Enter and Esc both press OK, so the dialog always closes with DialogResult.OK.
            AcceptButton = okButton;
            CancelButton = okButton;
            Controls.AddRange(new Control[] { picture, title, okButton });
        }
    }
}
