/*
 * A modal dialog that asks for a new IPv4 address for one node and submits the change as two
 * chained jobs on the scheduler it is given. The OK button is enabled only while the text has a
 * valid format. On OK, SetNewIPAddr queues the jobs and then blocks on a wait dialog, whose text
 * the job-completion handlers replace with success or failure by invoking onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TelleVex;
using Finder;
using TelleVex.MiraRia;
using TelleVex.Scheduler;

namespace Finder
{
    public class IPAddressSetDialog : Form
    {
        /// <summary>
        /// Passed in by the caller and shared with it; this dialog only adds jobs to it.
        /// </summary>
        protected SxsScheduler MyScheduler = null;
        private NodeInfo MyNodeInfo = null;
        /// <summary>
        /// The wait dialog; created in SetNewIPAddr and updated by both completion handlers.
        /// </summary>
        private SetIPAddrInfoDialog InfoDialog = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button OkBtn;
        private System.Windows.Forms.Button CancelBtn;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox IPAddressTxtBox;

        public IPAddressSetDialog(NodeInfo info, SxsScheduler scheduler)
        {
            MyNodeInfo = info;
            MyScheduler = scheduler;
            InitializeComponent();
        }



        private bool SetNewIPAddr()
        {
            string AddrStr = IPAddressTxtBox.Text;
            IPAddressV4 NewIpAddr;

            // A failed parse returns false, so the dialog stays open with nothing queued.
            if (!IPAddressV4.TryParse(AddrStr, out NewIpAddr))
            {
                return false;
            }
 

            // Two jobs are added as one chain at the same base priority, the second one plus one:
            // GalredexSetIpAddress with the parsed address, then SetIpAddress with the raw text.
            List<SxsJob> JobChainList = new List<SxsJob>(2);

            GalredexSetIpAddress galredexIp = new GalredexSetIpAddress(MyNodeInfo, 
                NewIpAddr);

            MiraRiaJob jobIp = new MiraRiaJob(Finder.Properties.Settings.Default.JobPriority_SetCommandDefault,
                galredexIp);
            jobIp.OnJobCompleteEvent +=
                new EventHandler<SxsJobEventArgs>(galredexIp_OnJobCompleteEvent);
            JobChainList.Add(jobIp);


            SetIpAddress SetCmd = new
                    SetIpAddress(MyNodeInfo,
                            AddrStr);
            MiraRiaJob setIpJob = new MiraRiaJob(Finder.Properties.Settings.Default.JobPriority_SetCommandDefault +1,
                SetCmd);
            setIpJob.OnJobCompleteEvent +=
                new EventHandler<SxsJobEventArgs>(setIp_OnJobCompleteEvent);
            JobChainList.Add(setIpJob);


            MyScheduler.AddChainedNewJobs(JobChainList.ToArray());

            InfoDialog = new SetIPAddrInfoDialog();
		    InfoDialog.SetString(Finder.Properties.Resources.SetIPAddrWait);          
            // ShowDialog blocks here until the wait dialog is closed, so OkBtn_Click sets
            // DialogResult only after that.
            InfoDialog.ShowDialog();

            return true;
        }

        /// <summary>
        /// Runs when the SetIpAddress job completes. The dialog is updated only when this is called
        /// off the UI thread and the handle exists; exceptions from a closed form are swallowed.
        /// </summary>
        void setIp_OnJobCompleteEvent(object sender, SxsJobEventArgs e)
        {
            MethodInvoker InvokeDelegate = null;
		    string result = "";
		    if( e.ResultCode == MiraRiaResultCode.OK )
            {
			    result = Finder.Properties.Resources.SetIPAddrComplete;
            }
		    else
		    {
			    result = Finder.Properties.Resources.SetIPAddrFailed;
		    }
		    try
		    {
			    if( IsHandleCreated && InvokeRequired )
			    {
				    if(InvokeDelegate == null)
				    {
					    InvokeDelegate = delegate{
						    InfoDialog.DispResult();
						    InfoDialog.SetString(result);
					    };
				    }
			
				    Invoke(InvokeDelegate);
			    }
		    }
		    catch(Exception) { } // Parent form already closed..(do nothng)
        }

        /// <summary>
        /// Reports only a failure of the first job; on success the message is left to
        /// setIp_OnJobCompleteEvent.
        /// </summary>
        void galredexIp_OnJobCompleteEvent(object sender, SxsJobEventArgs e)
        {
            MethodInvoker InvokeDelegate = null;
		    if( e.ResultCode != MiraRiaResultCode.OK  )
		    {
		
			    try
			    {
				    if( IsHandleCreated && InvokeRequired )
				    {
					    if(InvokeDelegate == null)
					    {
						    InvokeDelegate = delegate
						    {
							    InfoDialog.DispResult();
							    InfoDialog.SetString(Finder.Properties.Resources.SetIPAddrFailed);
						    };
					    }
					    Invoke(InvokeDelegate);
				    
				    }
			    }
			    catch(Exception) { } // Parent form already closed..(do nothng)
		    }

        }

        private void OkBtn_Click(object sender, EventArgs e)
        {

            if (SetNewIPAddr() == false)
            {
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        private void IPAddressTxtBox_TextChanged(object sender, EventArgs e)
        {
            // Only gates the OK button; SetNewIPAddr still parses the text with TryParse.
            if (IPAddressV4.IsValidFormat(IPAddressTxtBox.Text))
            {
                IPAddressTxtBox.BackColor = Color.White;
                OkBtn.Enabled = true;
            }
            else
            {
                IPAddressTxtBox.BackColor = Color.Pink;
                OkBtn.Enabled = false;
            }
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IPAddressSetDialog));
            this.OkBtn = new System.Windows.Forms.Button();
            this.CancelBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.IPAddressTxtBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            resources.ApplyResources(this.OkBtn, "OkBtn");
            this.OkBtn.Name = "OkBtn";
            this.OkBtn.UseVisualStyleBackColor = true;
            this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);

            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.CancelBtn, "CancelBtn");
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.UseVisualStyleBackColor = true;

            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";

            resources.ApplyResources(this.IPAddressTxtBox, "IPAddressTxtBox");
            this.IPAddressTxtBox.Name = "IPAddressTxtBox";
            this.IPAddressTxtBox.TextChanged += new System.EventHandler(this.IPAddressTxtBox_TextChanged);

            this.AcceptButton = this.OkBtn;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CancelBtn;
            this.ControlBox = false;
            this.Controls.Add(this.IPAddressTxtBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.CancelBtn);
            this.Controls.Add(this.OkBtn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "IPAddressSetDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
