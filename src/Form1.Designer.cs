namespace invalidDBFixer
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label1 = new System.Windows.Forms.Label();
            this.ddInstances = new System.Windows.Forms.ComboBox();
            this.labelServices = new System.Windows.Forms.Label();
            this.ddDataBases = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.labelOnline = new System.Windows.Forms.Label();
            this.bFix = new System.Windows.Forms.Button();
            this.labelUserD = new System.Windows.Forms.Label();
            this.bgwSOSCheckerFixer = new System.ComponentModel.BackgroundWorker();
            this.bgwSQLCheck = new System.ComponentModel.BackgroundWorker();
            this.rtbOut = new System.Windows.Forms.RichTextBox();
            this.labelComp = new System.Windows.Forms.Label();
            this.checkBAll = new System.Windows.Forms.CheckBox();
            this.labelRead = new System.Windows.Forms.Label();
            this.labelUser = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(109, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "SQL instances found:";
            // 
            // ddInstances
            // 
            this.ddInstances.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddInstances.Enabled = false;
            this.ddInstances.FormattingEnabled = true;
            this.ddInstances.Location = new System.Drawing.Point(16, 30);
            this.ddInstances.Name = "ddInstances";
            this.ddInstances.Size = new System.Drawing.Size(177, 21);
            this.ddInstances.TabIndex = 1;
            // 
            // labelServices
            // 
            this.labelServices.AutoSize = true;
            this.labelServices.Location = new System.Drawing.Point(199, 34);
            this.labelServices.Name = "labelServices";
            this.labelServices.Size = new System.Drawing.Size(0, 13);
            this.labelServices.TabIndex = 2;
            // 
            // ddDataBases
            // 
            this.ddDataBases.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddDataBases.Enabled = false;
            this.ddDataBases.FormattingEnabled = true;
            this.ddDataBases.Location = new System.Drawing.Point(16, 75);
            this.ddDataBases.Name = "ddDataBases";
            this.ddDataBases.Size = new System.Drawing.Size(177, 21);
            this.ddDataBases.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(98, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Data Bases Found:";
            // 
            // labelOnline
            // 
            this.labelOnline.AutoSize = true;
            this.labelOnline.Location = new System.Drawing.Point(199, 78);
            this.labelOnline.Name = "labelOnline";
            this.labelOnline.Size = new System.Drawing.Size(0, 13);
            this.labelOnline.TabIndex = 6;
            // 
            // bFix
            // 
            this.bFix.Enabled = false;
            this.bFix.Location = new System.Drawing.Point(344, 346);
            this.bFix.Name = "bFix";
            this.bFix.Size = new System.Drawing.Size(75, 23);
            this.bFix.TabIndex = 7;
            this.bFix.Text = "Fix it now!";
            this.bFix.UseVisualStyleBackColor = true;
            // 
            // labelUserD
            // 
            this.labelUserD.AutoSize = true;
            this.labelUserD.Location = new System.Drawing.Point(13, 99);
            this.labelUserD.Name = "labelUserD";
            this.labelUserD.Size = new System.Drawing.Size(0, 13);
            this.labelUserD.TabIndex = 9;
            // 
            // rtbOut
            // 
            this.rtbOut.Location = new System.Drawing.Point(7, 162);
            this.rtbOut.Name = "rtbOut";
            this.rtbOut.ReadOnly = true;
            this.rtbOut.Size = new System.Drawing.Size(331, 207);
            this.rtbOut.TabIndex = 10;
            this.rtbOut.Text = "";
            // 
            // labelComp
            // 
            this.labelComp.AutoSize = true;
            this.labelComp.Location = new System.Drawing.Point(199, 99);
            this.labelComp.Name = "labelComp";
            this.labelComp.Size = new System.Drawing.Size(0, 13);
            this.labelComp.TabIndex = 11;
            // 
            // checkBAll
            // 
            this.checkBAll.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.checkBAll.Checked = true;
            this.checkBAll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBAll.Enabled = false;
            this.checkBAll.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.checkBAll.Location = new System.Drawing.Point(339, 268);
            this.checkBAll.Name = "checkBAll";
            this.checkBAll.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkBAll.Size = new System.Drawing.Size(80, 72);
            this.checkBAll.TabIndex = 12;
            this.checkBAll.Text = "Check All SOS Databases (Uncheck for Manual)";
            this.checkBAll.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.checkBAll.UseVisualStyleBackColor = true;
            // 
            // labelRead
            // 
            this.labelRead.AutoSize = true;
            this.labelRead.Location = new System.Drawing.Point(199, 118);
            this.labelRead.Name = "labelRead";
            this.labelRead.Size = new System.Drawing.Size(0, 13);
            this.labelRead.TabIndex = 13;
            // 
            // labelUser
            // 
            this.labelUser.AutoSize = true;
            this.labelUser.Location = new System.Drawing.Point(13, 118);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(0, 13);
            this.labelUser.TabIndex = 14;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(7, 133);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(331, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 15;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(428, 381);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelUser);
            this.Controls.Add(this.labelRead);
            this.Controls.Add(this.checkBAll);
            this.Controls.Add(this.labelComp);
            this.Controls.Add(this.rtbOut);
            this.Controls.Add(this.labelUserD);
            this.Controls.Add(this.bFix);
            this.Controls.Add(this.labelOnline);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.ddDataBases);
            this.Controls.Add(this.labelServices);
            this.Controls.Add(this.ddInstances);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "Invalid DB Fixer";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox ddInstances;
        private System.Windows.Forms.Label labelServices;
        private System.Windows.Forms.ComboBox ddDataBases;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelOnline;
        private System.Windows.Forms.Button bFix;
        private System.Windows.Forms.Label labelUserD;
        private System.ComponentModel.BackgroundWorker bgwSOSCheckerFixer;
        private System.ComponentModel.BackgroundWorker bgwSQLCheck;
        private System.Windows.Forms.RichTextBox rtbOut;
        private System.Windows.Forms.Label labelComp;
        private System.Windows.Forms.CheckBox checkBAll;
        private System.Windows.Forms.Label labelRead;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
