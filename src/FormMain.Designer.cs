namespace SettingFileUtility
{
    partial class FormMain
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing"> マネージド リソースを破棄する場合は true </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.labelApplication = new System.Windows.Forms.Label();
            this.comboBoxApplication = new System.Windows.Forms.ComboBox();
            this.listViewSettingFile = new System.Windows.Forms.ListView();
            this.contextMenuStripListItem = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemCommandPrompt = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemRemove = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripListItem.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelApplication
            // 
            this.labelApplication.AutoSize = true;
            this.labelApplication.Location = new System.Drawing.Point(20, 17);
            this.labelApplication.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelApplication.Name = "labelApplication";
            this.labelApplication.Size = new System.Drawing.Size(138, 24);
            this.labelApplication.TabIndex = 0;
            this.labelApplication.Text = "アプリケーション";
            // 
            // comboBoxApplication
            // 
            this.comboBoxApplication.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxApplication.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxApplication.FormattingEnabled = true;
            this.comboBoxApplication.Location = new System.Drawing.Point(200, 12);
            this.comboBoxApplication.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.comboBoxApplication.Name = "comboBoxApplication";
            this.comboBoxApplication.Size = new System.Drawing.Size(511, 32);
            this.comboBoxApplication.TabIndex = 1;
            this.comboBoxApplication.SelectedIndexChanged += new System.EventHandler(this.comboBoxApplication_SelectedIndexChanged);
            // 
            // listViewSettingFile
            // 
            this.listViewSettingFile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewSettingFile.ContextMenuStrip = this.contextMenuStripListItem;
            this.listViewSettingFile.HideSelection = false;
            this.listViewSettingFile.Location = new System.Drawing.Point(13, 54);
            this.listViewSettingFile.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.listViewSettingFile.Name = "listViewSettingFile";
            this.listViewSettingFile.Size = new System.Drawing.Size(698, 233);
            this.listViewSettingFile.TabIndex = 2;
            this.listViewSettingFile.UseCompatibleStateImageBehavior = false;
            this.listViewSettingFile.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.listViewSettingFile_ItemDrag);
            this.listViewSettingFile.DragDrop += new System.Windows.Forms.DragEventHandler(this.listViewSettingFile_DragDrop);
            this.listViewSettingFile.DragEnter += new System.Windows.Forms.DragEventHandler(this.listViewSettingFile_DragEnter);
            // 
            // contextMenuStripListItem
            // 
            this.contextMenuStripListItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemOpen,
            this.toolStripMenuItemCommandPrompt,
            this.toolStripMenuItem1,
            this.toolStripMenuItemRemove});
            this.contextMenuStripListItem.Name = "contextMenuStripListItem";
            this.contextMenuStripListItem.Size = new System.Drawing.Size(199, 76);
            this.contextMenuStripListItem.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripListItem_Opening);
            // 
            // toolStripMenuItemOpen
            // 
            this.toolStripMenuItemOpen.Name = "toolStripMenuItemOpen";
            this.toolStripMenuItemOpen.Size = new System.Drawing.Size(198, 22);
            this.toolStripMenuItemOpen.Text = "フォルダーを開く (&O)";
            this.toolStripMenuItemOpen.Click += new System.EventHandler(this.toolStripMenuItemOpen_Click);
            // 
            // toolStripMenuItemCommandPrompt
            // 
            this.toolStripMenuItemCommandPrompt.Name = "toolStripMenuItemCommandPrompt";
            this.toolStripMenuItemCommandPrompt.Size = new System.Drawing.Size(198, 22);
            this.toolStripMenuItemCommandPrompt.Text = "コマンドプロンプトを開く (&C)";
            this.toolStripMenuItemCommandPrompt.Click += new System.EventHandler(this.toolStripMenuItemCommandPrompt_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(195, 6);
            // 
            // toolStripMenuItemRemove
            // 
            this.toolStripMenuItemRemove.Name = "toolStripMenuItemRemove";
            this.toolStripMenuItemRemove.ShortcutKeys = System.Windows.Forms.Keys.Delete;
            this.toolStripMenuItemRemove.Size = new System.Drawing.Size(198, 22);
            this.toolStripMenuItemRemove.Text = "削除 (&D)";
            this.toolStripMenuItemRemove.Click += new System.EventHandler(this.toolStripMenuItemRemove_Click);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(724, 301);
            this.Controls.Add(this.listViewSettingFile);
            this.Controls.Add(this.comboBoxApplication);
            this.Controls.Add(this.labelApplication);
            this.Font = new System.Drawing.Font("メイリオ", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(128)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MinimumSize = new System.Drawing.Size(500, 220);
            this.Name = "FormMain";
            this.Text = "設定ファイルユーティリティ";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.contextMenuStripListItem.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelApplication;
        private System.Windows.Forms.ComboBox comboBoxApplication;
        private System.Windows.Forms.ListView listViewSettingFile;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripListItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRemove;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemOpen;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCommandPrompt;
    }
}
