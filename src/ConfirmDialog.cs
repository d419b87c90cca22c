/*
 * Asks the user whether to go on spooling a query's rows to disk when the temp drive is low on
 * free space. Yes goes on; No cancels the query.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.FastData
{
    public class ConfirmDialog : Form
    {
        private Label messageLabel;
        private Button yesButton;
        private Button noButton;

        /// <summary>
        /// InitializeComponent has to run first because it creates messageLabel. The size is shown
        /// with one decimal, so 3.14159 appears as 3.1.
        /// </summary>
        public ConfirmDialog(double freeMegabytes)
        {
            InitializeComponent();
            messageLabel.Text = string.Format("Only {0:0.0} MB of disk space are free for the query's results.\r\nDo you want to go on reading rows?", freeMegabytes);
        }

        /// <summary>
        /// Shows the question and returns Yes or No
        /// </summary>
        public static DialogResult ShowThisDialog(double freeMegabytes)
        {
            using (ConfirmDialog dialog = new ConfirmDialog(freeMegabytes))
            {
                // Any other result, such as closing the window, is reported as No, so callers see
                // only Yes or No.
                return dialog.ShowDialog() == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;
            }
        }

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.yesButton = new System.Windows.Forms.Button();
            this.noButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new System.Drawing.Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(336, 48);
            // 
            // yesButton
            // 
            this.yesButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.yesButton.Location = new System.Drawing.Point(192, 68);
            this.yesButton.Name = "yesButton";
            this.yesButton.Text = "Yes";
            // 
            // noButton
            // 
            this.noButton.DialogResult = System.Windows.Forms.DialogResult.No;
            this.noButton.Location = new System.Drawing.Point(273, 68);
            this.noButton.Name = "noButton";
            this.noButton.Text = "No";
            // 
            // ConfirmDialog
            // 
            this.AcceptButton = this.yesButton;
            this.CancelButton = this.noButton;
            this.ClientSize = new System.Drawing.Size(360, 103);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.yesButton);
            this.Controls.Add(this.noButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfirmDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Low disk space";
            this.ResumeLayout(false);
        }
    }
}
