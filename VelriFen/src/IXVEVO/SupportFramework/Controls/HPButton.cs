/*
 * Paints a flat button with rounded top-right and bottom-left corners: a blue or red fill, or a
 * white link style with colored text. Style changes go through SetNormalColor and SeLinkColor,
 * which set font, back color and cursor and then invalidate. Painting reads only BackColor and the
 * link flag, so the hover, leave and enabled handlers just change BackColor or reapply a style.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SolutionsFrameworkService.HPDIA.Controls
{
    public class HPButton : Button
    {
        #region Color variable
        // Color values.
        Color hpBlueNormal = ColorTranslator.FromHtml("#0096D6");
        Color hpBlueHiLite = ColorTranslator.FromHtml("#006699");
        Color hpRedNormal = ColorTranslator.FromHtml("#FFD7410B");
        Color hpRedHiLite = ColorTranslator.FromHtml("#C1401A");
        Color linkColor = ColorTranslator.FromHtml("#007DBA");
        #endregion


        // IsRedButton [red/blue]
        private bool _IsRedButton = false;
        public bool IsRedButton
        {
            get { return this._IsRedButton; }
            set
            {
                // The style is reapplied; on a link button the red flag has no visible effect
                // until the button stops being a link.
                this._IsRedButton = value;
                if (_IsLinkButton)
                {
                    SeLinkColor();
                }
                else
                {
                    SetNormalColor();
                }
            }
        }

        // IsLinkButton
        private bool _IsLinkButton = false;
        public bool IsLinkButton
        {
            get { return this._IsLinkButton; }
            set
            {
                // Setting false goes through SetNormalColor, which also clears this field; setting
                // true applies SeLinkColor.
                this._IsLinkButton = value;
                if (value)
                {
                    SeLinkColor();
                }
                else
                {
                    SetNormalColor();
                }
            }
        }

        /// <summary>
        /// Set to Link button color
        /// </summary>
        private void SeLinkColor()
        {
            // Regular weight, unlike the bold of SetNormalColor; SeLinkColor leaves _IsLinkButton
            // unchanged, so only the setter marks a link button.
            this.Font = new Font(new FontFamily("Arial"), 9.75f, FontStyle.Regular);
            this.BackColor = Color.White;
            this.Cursor = Cursors.Hand;
            this.Invalidate();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public HPButton()
            : base()
        {
            // Initialize.
            InitializeComponent();
        }

        /// <summary>
        /// Initialize component.
        /// </summary>
        private void InitializeComponent()
        {
            // Add handlers.
            this.MouseEnter += new System.EventHandler(HPButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(HPButton_MouseLeave);
            this.EnabledChanged += new System.EventHandler(HPButton_EnabledChanged);

            // Set normal color.
            SetNormalColor();
            this.Font = new Font(new FontFamily("Arial"), 9.75f, FontStyle.Bold);

        }

        /// <summary>
        /// On EnabledChanged.
        /// </summary>
        private void HPButton_EnabledChanged(Object sender, System.EventArgs e)
        {
            // Reapplies the style so a disabled normal button turns gray; link buttons look the
            // same enabled or disabled.
            if (IsLinkButton)
            {
                SeLinkColor();
            }
            else
            {
                SetNormalColor();
            }
        }

        /// <summary>
        /// On Paint.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            // Suspend layout.
            this.SuspendLayout();

            // Get the graphics object.
            Graphics g = pe.Graphics;

            // Draw.
            DrawButton(g);

            // Restart layout.
            this.ResumeLayout();
        }

        private void DrawButton(Graphics g)
        {
            // The corner size is a fifth of the height, rounded down: for a 100 by 30 button
            // cornerLen is 6. The rectangles cover 94 by 24 from (0,0) and from (6,6), leaving
            // only the 6 by 6 top-right and bottom-left corners bare, where 12 by 12 circles round
            // them off.
            int cornerLen = this.Height / 5;
            // The white background is what shows in the rounded-off corner areas.
            g.Clear(Color.White);
            SolidBrush brush = new SolidBrush(this.BackColor);

            g.FillRectangle(brush, 0, 0, this.Width - cornerLen, this.Height - cornerLen);
            g.FillRectangle(brush, cornerLen, cornerLen, this.Width - cornerLen, this.Height - cornerLen);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, this.Width - cornerLen * 2, 0, cornerLen * 2, cornerLen * 2);
            g.FillEllipse(brush, 0, this.Height - cornerLen * 2, cornerLen * 2, cornerLen * 2);

            // White text on the colored fill, or the link color on a link button.
            var textBrush = !IsLinkButton ? new SolidBrush(Color.White) : new SolidBrush(linkColor);
            SizeF textSize = g.MeasureString(this.Text, this.Font);
            // Centers the text using its measured size.
            g.DrawString(this.Text, this.Font, textBrush, this.Width / 2 - textSize.Width / 2, this.Height / 2 - textSize.Height / 2);
        }

        /// <summary>
        /// On mouse enter.
        /// </summary>
        private void HPButton_MouseEnter(Object sender, System.EventArgs e)
        {
            // Disabled buttons keep their look on hover.
            if (this.Enabled)
            {
                if (IsLinkButton)
                {
                   this.BackColor = Color.White;              
                }
                else
                {
                    this.BackColor = (_IsRedButton == true) ? hpRedHiLite : hpBlueHiLite;
                }
                this.Invalidate();
            }
        }

        /// <summary>
        /// normal color
        /// </summary>
        private void SetNormalColor()
        {
            // Clears the link flag, so calling this ends link style; callers other than the
            // IsLinkButton setter call it only when the button is not a link.
            _IsLinkButton = false;
            this.Font = new Font(new FontFamily("Arial"), 9.75f, FontStyle.Bold);
            if (this.Enabled)
            {
                this.BackColor = (_IsRedButton == true) ? hpRedNormal : hpBlueNormal;
                this.Cursor = Cursors.Hand;
            }
            else
            {
                // Disabled buttons are gray with the default cursor whatever IsRedButton says.
                this.BackColor = Color.Gray;
                this.Cursor = Cursors.Default;
            }
            this.Invalidate();
        }

        /// <summary>
        /// On mouse out.
        /// </summary>
        private void HPButton_MouseLeave(Object sender, System.EventArgs e)
        {
            // Restores the non-hover style, whose color also depends on Enabled.
            if (IsLinkButton)
            {
                SeLinkColor();
            }
            else
            {
                SetNormalColor();
            }
        }
    }
}
