/*
 * Add appends each trace event as one line to a read-only, multi-line text box that fills the form
 * and does not wrap; a close by the user is cancelled and the form hidden, so the same instance
 * stays usable.
 */
namespace TalsaNia
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    /// <summary>
    /// The log window: one line a trace event, its type and then its text.
    /// </summary>
    public partial class LogForm : Form
    {
        public LogForm()
        {
            InitializeComponent();
        }

        public void Add(string text, TraceEventType eventType)
        {
            // The enum's name comes first: an Error event with text x gives the line "Error: x".
            this.textBoxLog.AppendText(eventType + ": " + text + Environment.NewLine);
        }

        /// <summary>
        /// Closing by the user only hides the window, so Launch Log Window can show it again.
        /// </summary>
        private void LogForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any other close reason, such as the application exiting, still closes the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxLog
            // 
            this.textBoxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLog.WordWrap = false;
            // 
            // LogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 360);
            this.Controls.Add(this.textBoxLog);
            this.Name = "LogForm";
            this.Text = "TradingApp Store Services Log";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LogForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private TextBox textBoxLog;
    }
}
