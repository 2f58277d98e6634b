/*
 * Modal dialog that shows an exception's message with an expandable report of version, stack
 * traces, one inner exception and the shared ErrorLog, and can open a prefilled mail.
 * ShowDialog(Exception) fills the text and stores the exception that the mail button reads before
 * showing the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using Misaro.Utils;
using Misaro.Properties;

namespace Misaro.FormsDialogs
{
    public class ExceptionDialog : Form
    {
        /// <summary>
        /// Static and shared by every dialog; each entry is appended as its own line below the
        /// exception report.
        /// </summary>
        public static List<string> ErrorLog = new List<string>();

        private Exception _current;

        private IContainer components;

        private Panel panel1;

        private Label label1;

        private PictureBox pictureBox1;

        private Label label2;

        private Panel panel2;

        private Panel panel3;

        private Button btMore;

        private RichTextBox txtComplete;

        private Panel panel4;

        private Label lblMessage;

        private Button btOk;

        private Panel panel6;

        private Panel panel5;

        private Panel borderTop;

        private Panel bnorderBottom;

        private Button btEmail;

        public ExceptionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ex must not be null. Only the first inner exception is reported; deeper ones are not
        /// included.
        /// </summary>
        public void ShowDialog(Exception ex)
        {
            _current = ex;
            lblMessage.Text = ex.Message;
            txtComplete.Text = $"easyMISARO v. {VersionHelper.GetVersionLongString()}{Environment.NewLine}";
            txtComplete.AppendText($"{ex.Message}{Environment.NewLine}{ex.GetType()} bei {ex.Source}{Environment.NewLine}{ex.StackTrace}");
            Exception exception = ex.InnerException;
            if (exception != null)
            {
                txtComplete.AppendText(string.Format("{0}{0}Inner Exception:{0}", Environment.NewLine));
                txtComplete.AppendText($"{exception.Message}{Environment.NewLine}{exception.GetType()} bei {exception.Source}{Environment.NewLine}{exception.StackTrace}");
            }
            foreach (string item in ErrorLog)
            {
                txtComplete.AppendText(Environment.NewLine + item);
            }
            ShowDialog();
        }

        private void btMore_Click(object sender, EventArgs e)
        {
            // Toggles the full report; the form grows to 400 pixels high while it is shown and
            // returns to 200 when hidden.
            txtComplete.Visible = !txtComplete.Visible;
            btMore.Text = (txtComplete.Visible ? "Weniger" : "Mehr");
            base.Height = (txtComplete.Visible ? 400 : 200);
        }

        /// <summary>
        /// The button starts hidden in InitializeComponent. Subject and body are URI-escaped into a
        /// mailto link that the shell hands to the default mail handler; nothing happens without a
        /// stored exception.
        /// </summary>
        private void btEmail_Click(object sender, EventArgs e)
        {
            if (_current != null)
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = $"mailto:{Settings.Default.BugReportEmailAddress}?subject={Uri.EscapeDataString(getMailSubject() ?? "")}&body={Uri.EscapeDataString(getMailBody() ?? "")}";
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.RedirectStandardOutput = false;
                    process.Start();
                }
            }
        }

        private string getMailSubject()
        {
            return $"{Application.ProductName} - Unbehandelte Ausnahme";
        }

        private string getMailBody()
        {
            if (_current != null)
            {
                return $"{_current.Message}{_current.StackTrace}";
            }
            return "";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Header panel on top, message and hidden full report filling the middle, buttons docked
        /// at the bottom; Ok is the accept button and closes with DialogResult.OK.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExceptionDialog));
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel6 = new System.Windows.Forms.Panel();
            this.btOk = new System.Windows.Forms.Button();
            this.panel5 = new System.Windows.Forms.Panel();
            this.btEmail = new System.Windows.Forms.Button();
            this.btMore = new System.Windows.Forms.Button();
            this.panel3 = new System.Windows.Forms.Panel();
            this.txtComplete = new System.Windows.Forms.RichTextBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.lblMessage = new System.Windows.Forms.Label();
            this.borderTop = new System.Windows.Forms.Panel();
            this.bnorderBottom = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel2.SuspendLayout();
            this.panel6.SuspendLayout();
            this.panel5.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel4.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(8);
            this.panel1.Size = new System.Drawing.Size(494, 49);
            this.panel1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(53, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(361, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Wählen Sie \"Mehr\", um sich detailiertere Informationan anzeigen zu lassen.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(53, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(260, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "In der Anwendung ist ein Fehler aufgetreten.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new System.Drawing.Point(8, 8);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(33, 33);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.panel6);
            this.panel2.Controls.Add(this.panel5);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 135);
            this.panel2.Margin = new System.Windows.Forms.Padding(0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(494, 33);
            this.panel2.TabIndex = 1;
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.btOk);
            this.panel6.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel6.Location = new System.Drawing.Point(294, 0);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(200, 33);
            this.panel6.TabIndex = 4;
            // 
            // btOk
            // 
            this.btOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btOk.Location = new System.Drawing.Point(88, 6);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(100, 23);
            this.btOk.TabIndex = 2;
            this.btOk.Text = "Ok";
            this.btOk.UseVisualStyleBackColor = true;
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.btEmail);
            this.panel5.Controls.Add(this.btMore);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel5.Location = new System.Drawing.Point(0, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(252, 33);
            this.panel5.TabIndex = 3;
            // 
            // btEmail
            // 
            this.btEmail.Location = new System.Drawing.Point(115, 6);
            this.btEmail.Name = "btEmail";
            this.btEmail.Size = new System.Drawing.Size(100, 23);
            this.btEmail.TabIndex = 2;
            this.btEmail.Text = "E-Mail";
            this.btEmail.UseVisualStyleBackColor = true;
            this.btEmail.Visible = false;
            this.btEmail.Click += new System.EventHandler(this.btEmail_Click);
            // 
            // btMore
            // 
            this.btMore.Location = new System.Drawing.Point(8, 6);
            this.btMore.Name = "btMore";
            this.btMore.Size = new System.Drawing.Size(100, 23);
            this.btMore.TabIndex = 1;
            this.btMore.Text = "Mehr";
            this.btMore.UseVisualStyleBackColor = true;
            this.btMore.Click += new System.EventHandler(this.btMore_Click);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.txtComplete);
            this.panel3.Controls.Add(this.panel4);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel3.Location = new System.Drawing.Point(0, 49);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(494, 85);
            this.panel3.TabIndex = 2;
            // 
            // txtComplete
            // 
            this.txtComplete.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtComplete.Location = new System.Drawing.Point(0, 27);
            this.txtComplete.Name = "txtComplete";
            this.txtComplete.Size = new System.Drawing.Size(494, 58);
            this.txtComplete.TabIndex = 2;
            this.txtComplete.Text = "";
            this.txtComplete.Visible = false;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.lblMessage);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(494, 27);
            this.panel4.TabIndex = 1;
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new System.Drawing.Point(6, 6);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(50, 13);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Message";
            // 
            // borderTop
            // 
            this.borderTop.BackColor = System.Drawing.SystemColors.ControlDark;
            this.borderTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.borderTop.Location = new System.Drawing.Point(0, 49);
            this.borderTop.Name = "borderTop";
            this.borderTop.Size = new System.Drawing.Size(494, 1);
            this.borderTop.TabIndex = 1;
            // 
            // bnorderBottom
            // 
            this.bnorderBottom.BackColor = System.Drawing.SystemColors.ControlDark;
            this.bnorderBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bnorderBottom.Location = new System.Drawing.Point(0, 134);
            this.bnorderBottom.Name = "bnorderBottom";
            this.bnorderBottom.Size = new System.Drawing.Size(494, 1);
            this.bnorderBottom.TabIndex = 3;
            // 
            // ExceptionDialog
            // 
            this.AcceptButton = this.btOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(494, 168);
            this.Controls.Add(this.borderTop);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.bnorderBottom);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExceptionDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Unbehandelter Fehler";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel6.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
