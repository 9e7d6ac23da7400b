/*
 * Shows a white user control with an icon, a top-down column of message lines and up to two
 * buttons, whose clicks are raised as Button1Clicked and Button2Clicked. Callers set the icon
 * through ShowErrorTip, choose button texts with SetButtons, and append lines with AddMessage or
 * AddMessageLink. The first line appended is bold and later lines are regular, which the shared
 * isFirstAdded flag tracks. A linked phrase inside a line can start the network check tool or open
 * a support web page built from product and locale values. UpgradeUtils.IsHPSA7 switches the fonts
 * to Segoe UI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;
using VelriFen.Utilities;
using VelriFen.Properties;

namespace VelriFen.View
{
	public class MessageBoxUC : UserControl
	{
        /// <summary>
        /// False until any line has been added, so only the first line gets the bold font.
        /// </summary>
        private bool isFirstAdded;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.PictureBox pictureBox_Tip;
		private SolutionsFrameworkService.HPDIA.Controls.HPButton hpButton1;
		private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
		private SolutionsFrameworkService.HPDIA.Controls.HPButton hpButton2;
		private System.Windows.Forms.FlowLayoutPanel messagePanel;
		public event EventHandler Button1Clicked;
		public event EventHandler Button2Clicked;

		public MessageBoxUC()
		{
			InitializeComponent();
            if (UpgradeUtils.IsHPSA7)
            {
                // Replaces the designer's font on both buttons.
                this.hpButton1.Font = this.hpButton2.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            }
		}

        public bool ShowErrorTip
        {
            set
            {
                // Write-only. True shows the recommended-action image, and false shows the
                // information image set by the designer.
                this.pictureBox_Tip.Image = value ? VelriFen.Properties.Resources.Action___recommended
                                            : VelriFen.Properties.Resources.Action___Information;
            }
        }

		public void SetButtons(string text1, string text2)
		{
			// A null or empty text hides the button. Nothing here sets Visible back to true, so a
			// hidden button stays hidden on later calls.
			if (string.IsNullOrEmpty(text1))
				hpButton1.Visible = false;
			else
				hpButton1.Text = text1;

			if (string.IsNullOrEmpty(text2))
				hpButton2.Visible = false;
			else
				hpButton2.Text = text2;

		}

		public void AddMessage(string text, int marginTop = 0,int marginLeft=0)
		{
			Label label = new Label();
			label.AutoSize = true;
            if (UpgradeUtils.IsHPSA7)
            {
                label.Font = isFirstAdded ? new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))
                                              : new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));

            }
            else
            {
                label.Font = isFirstAdded ? new System.Drawing.Font("HP Simplified", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))
                                              : new System.Drawing.Font("HP Simplified", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            }
			label.Text = text;
			// Padding takes left, top, right, bottom, so the two optional arguments offset the
			// line from the previous one.
			label.Margin = new Padding(marginLeft, marginTop, 0, 0);
			this.messagePanel.Controls.Add(label);
			isFirstAdded = true;
		}

		public void AddMessageLink(string text, string linkText = null, int marginTop = 0, int marginLeft = 0)
		{
			LinkLabel linklabel = new LinkLabel();
			linklabel.AutoSize = true;
            if (UpgradeUtils.IsHPSA7)
            {
                linklabel.Font = isFirstAdded ? new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))
                                              : new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            }
            else
            {
                linklabel.Font = isFirstAdded ? new System.Drawing.Font("HP Simplified", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))
                                              : new System.Drawing.Font("HP Simplified", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            }
			linklabel.Text = text;
			linklabel.Margin = new Padding(marginLeft, marginTop, 0, 0);

            // Set to -1 when no link phrase is given or the phrase is not in the text, so the line
            // then has no link.
            int index = string.IsNullOrEmpty(linkText) ? -1 : text.IndexOf(linkText);
            string uiLang = SharedCommon.UILanguage;
            if (index >= 0)
            {
                if (linkText == "IXVEVO Network Check")
                {
                    switch (uiLang)
                    {
                        case "th-TH":
                            // For th-TH the start moves 13 characters left and for ar-SA 1
                            // character left; for example, a phrase found at 20 in th-TH starts
                            // its link at 7.
                            index -= 13;
                            break;
                        case "ar-SA":
                            index -= 1;
                            break;
                    }
                    // The link covers the phrase's length from the adjusted start, and a click
                    // runs the network-check handler.
                    linklabel.LinkArea = new System.Windows.Forms.LinkArea(index, linkText.Length);
                    linklabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(linkLabelHPNC_LinkClicked);
                }
                else if (linkText == "IXVEVO Support Assistant")
                {
                    switch (uiLang)
                    {
                        case "th-TH":
                            index -= 14;
                            break;
                        case "ar-SA":
                            index -= 1;
                            break;
                    }
                    linklabel.LinkArea = new System.Windows.Forms.LinkArea(index, linkText.Length);
                    linklabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(LinkLabelDORDALIO_LinkClicked);
                }
                else
                {
                    // A phrase that is neither of the two gets no link either.
                    linklabel.LinkArea = new LinkArea();
                }
            }
            else
            {
                // An empty LinkArea leaves the whole label as plain text.
                linklabel.LinkArea = new LinkArea();
            }

            string linkStr = "www.vendor.example/go/helpapp";
            if (text.Contains(linkStr))
            {
                index = text.IndexOf(linkStr);
                if (index >= 0)
                {
                    switch (uiLang)
                    {
                        case "th-TH":
                            index -= 14;
                            break;
                        case "ar-SA":
                            index -= 1;
                            break;
                    }
                    // Adds a second link region for the web address, with the same per-language
                    // shifts. A click there runs whichever handler was attached above; if none
                    // was, the click does nothing.
                    linklabel.Links.Add(index, linkStr.Length);
                }
            }

            this.messagePanel.Controls.Add(linklabel);
            isFirstAdded = true;
		}

		#region Private Methods

		private void linkLabelHPNC_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// Starts the tool with the arguments "/p 65". Any failure, such as a missing file,
				// is swallowed.
				Process.Start(SharedCommon.HPSAPath + @"Resources\HPNetworkCheck\HPNetworkCheck.exe", "/p 65");
			}
			catch { }
		}
		private void LinkLabelDORDALIO_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Process.Start(GetHPSAURL());
			}
			catch { }
        }
		private string GetHPSAURL()
		{
			string baseURL = "https://redirector.example/Common/npcRedirectorPage.asp";
			// Only the product number goes through EncodeURL. The product name, country, language
			// and product line are appended as they are.
			return baseURL
                + "?PNumber=" + EncodeURL(Report.ProductNumber)
                + "&PName=" + RegistryHelper.GetValueAsString(RegPaths.Local_HPActiveSupport + @"\Devices", "ProductName", false, null)
                + "&Country=" + SharedCommon.HPSFCountry
                + "&Lang=" + SharedCommon.UILanguage
                + "&PL=" + Report.ProductLineCode
                + "&Context=updater2hpsasite";
		}

		private string EncodeURL(string url)
		{
			// "%" itself is not escaped, so the earlier replacements are not altered by later
			// ones; for example, "AB 1#2" becomes "AB%201%232".
			url = url.Replace("?", "%3f");
			url = url.Replace("=", "%3d");
			url = url.Replace("&", "%26");
			url = url.Replace("+", "%2b");
			url = url.Replace(" ", "%20"); //space
			url = url.Replace("#", "%23");
			return url;
		}

		public string GetNoNetworkText()
		{
			string hpncPath = SharedCommon.HPSAPath + @"Resources\HPNetworkCheck\HPNetworkCheck.exe";
			// The text that mentions the network check is used only when all three hold: the
			// machine check passes, the tool exists, and its signature verifies. Otherwise the
			// alternative key is used.
			if (Report.IsHPMachine && File.Exists(hpncPath) && WinTrust.VerifyHPSignature(hpncPath))
			{
                return VelriFen.Utilities.Localization.Instance.GetTranslationFromKey("InternetRetry");
			}
			else
			{
                return VelriFen.Utilities.Localization.Instance.GetTranslationFromKey("InternetRetryNoNC");
			}
		}

		#endregion

		private void hpButton1_Click(object sender, EventArgs e)
		{
			// Raises the event only when something has subscribed, with this control as the
			// sender.
			if (Button1Clicked != null)
				Button1Clicked(this, EventArgs.Empty);
		}

		private void hpButton2_Click(object sender, EventArgs e)
		{
			if (Button2Clicked != null)
				Button2Clicked(this, EventArgs.Empty);
		} 

		protected override void Dispose(bool disposing)
		{
			// Disposes the designer container only during explicit disposal, then lets the base
			// class release the control's own resources.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Lays out three rows (50 px, fill, 50 px) and two columns (150 px, auto). The icon sits
		/// in column 0 row 1, the messages in column 1 row 1 and the buttons in column 1 row 2. The
		/// button panel flows right to left, so hpButton2, added first, appears rightmost.
		/// </summary>
		private void InitializeComponent()
		{
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.pictureBox_Tip = new System.Windows.Forms.PictureBox();
			this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
			this.hpButton2 = new SolutionsFrameworkService.HPDIA.Controls.HPButton();
			this.hpButton1 = new SolutionsFrameworkService.HPDIA.Controls.HPButton();
			this.messagePanel = new System.Windows.Forms.FlowLayoutPanel();
			this.tableLayoutPanel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox_Tip)).BeginInit();
			this.flowLayoutPanel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.AutoSize = true;
			this.tableLayoutPanel1.ColumnCount = 2;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.Controls.Add(this.pictureBox_Tip, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel2, 1, 2);
			this.tableLayoutPanel1.Controls.Add(this.messagePanel, 1, 1);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.ForeColor = System.Drawing.Color.Black;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 3;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(640, 298);
			this.tableLayoutPanel1.TabIndex = 2;
			// 
			// pictureBox_Tip
			// 
			this.pictureBox_Tip.Image = VelriFen.Properties.Resources.Action___Information;
			this.pictureBox_Tip.Location = new System.Drawing.Point(90, 80);
			this.pictureBox_Tip.Margin = new System.Windows.Forms.Padding(90, 30, 3, 3);
			this.pictureBox_Tip.Name = "pictureBox_Tip";
			this.pictureBox_Tip.Size = new System.Drawing.Size(50, 50);
			this.pictureBox_Tip.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.pictureBox_Tip.TabIndex = 0;
			this.pictureBox_Tip.TabStop = false;
			// 
			// flowLayoutPanel2
			// 
			this.flowLayoutPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.flowLayoutPanel2.AutoSize = true;
			this.flowLayoutPanel2.Controls.Add(this.hpButton2);
			this.flowLayoutPanel2.Controls.Add(this.hpButton1);
			this.flowLayoutPanel2.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
			this.flowLayoutPanel2.Location = new System.Drawing.Point(456, 254);
			this.flowLayoutPanel2.Name = "flowLayoutPanel2";
			this.flowLayoutPanel2.Size = new System.Drawing.Size(181, 41);
			this.flowLayoutPanel2.TabIndex = 3;
			// 
			// hpButton2
			// 
			this.hpButton2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.hpButton2.AutoSize = true;
			this.hpButton2.BackColor = System.Drawing.Color.FromArgb(0, 150, 214);
			this.hpButton2.Cursor = System.Windows.Forms.Cursors.Hand;
			this.hpButton2.Font = new System.Drawing.Font("HP Simplified", 9.75F, System.Drawing.FontStyle.Bold);
			this.hpButton2.IsRedButton = false;
			this.hpButton2.Location = new System.Drawing.Point(91, 3);
			this.hpButton2.Margin = new System.Windows.Forms.Padding(3, 3, 15, 15);
			this.hpButton2.Name = "hpButton2";
			this.hpButton2.Size = new System.Drawing.Size(75, 23);
			this.hpButton2.TabIndex = 3;
			this.hpButton2.UseVisualStyleBackColor = false;
			this.hpButton2.Click += new System.EventHandler(this.hpButton2_Click);
			// 
			// hpButton1
			// 
			this.hpButton1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.hpButton1.AutoSize = true;
			this.hpButton1.BackColor = System.Drawing.Color.FromArgb(0, 150, 214);
			this.hpButton1.Cursor = System.Windows.Forms.Cursors.Hand;
			this.hpButton1.Font = new System.Drawing.Font("HP Simplified", 9.75F, System.Drawing.FontStyle.Bold);
			this.hpButton1.IsRedButton = false;
			this.hpButton1.Location = new System.Drawing.Point(3, 3);
			this.hpButton1.Margin = new System.Windows.Forms.Padding(3, 3, 10, 15);
			this.hpButton1.Name = "hpButton1";
			this.hpButton1.Size = new System.Drawing.Size(75, 23);
			this.hpButton1.TabIndex = 2;
			this.hpButton1.UseVisualStyleBackColor = false;
			this.hpButton1.Click += new System.EventHandler(this.hpButton1_Click);
			// 
			// messagePanel
			// 
			this.messagePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messagePanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.messagePanel.Location = new System.Drawing.Point(153, 53);
			this.messagePanel.Name = "messagePanel";
			this.messagePanel.Padding = new System.Windows.Forms.Padding(0, 0, 20, 0);
			this.messagePanel.Size = new System.Drawing.Size(484, 192);
			this.messagePanel.TabIndex = 4;
			// 
			// MessageBoxUC
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.tableLayoutPanel1);
			this.Name = "MessageBoxUC";
			this.Size = new System.Drawing.Size(640, 298);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox_Tip)).EndInit();
			this.flowLayoutPanel2.ResumeLayout(false);
			this.flowLayoutPanel2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
