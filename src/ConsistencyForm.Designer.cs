namespace FormulaTracerVSTO
{
    partial class ConsistencyForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitMain = new System.Windows.Forms.SplitContainer();
            this.listRowResults = new System.Windows.Forms.ListView();
            this.colRowAddress = new System.Windows.Forms.ColumnHeader();
            this.colRowStatus = new System.Windows.Forms.ColumnHeader();
            this.colRowDetail = new System.Windows.Forms.ColumnHeader();
            this.lblRows = new System.Windows.Forms.Label();
            this.listGroupResults = new System.Windows.Forms.ListView();
            this.colGroupAddress = new System.Windows.Forms.ColumnHeader();
            this.colGroupPattern = new System.Windows.Forms.ColumnHeader();
            this.colGroupStatus = new System.Windows.Forms.ColumnHeader();
            this.lblGroups = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitMain
            // 
            this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMain.Location = new System.Drawing.Point(0, 0);
            this.splitMain.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.Controls.Add(this.listRowResults);
            this.splitMain.Panel1.Controls.Add(this.lblRows);
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.listGroupResults);
            this.splitMain.Panel2.Controls.Add(this.lblGroups);
            this.splitMain.Size = new System.Drawing.Size(562, 520);
            this.splitMain.SplitterDistance = 250;
            this.splitMain.SplitterWidth = 5;
            this.splitMain.TabIndex = 0;
            this.splitMain.TabStop = false;
            // 
            // listRowResults
            // 
            this.listRowResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colRowAddress,
            this.colRowStatus,
            this.colRowDetail});
            this.listRowResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listRowResults.Font = new System.Drawing.Font("Calibri", 10F);
            this.listRowResults.FullRowSelect = true;
            this.listRowResults.HideSelection = false;
            this.listRowResults.Location = new System.Drawing.Point(0, 28);
            this.listRowResults.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.listRowResults.MultiSelect = false;
            this.listRowResults.Name = "listRowResults";
            this.listRowResults.Size = new System.Drawing.Size(562, 222);
            this.listRowResults.TabIndex = 1;
            this.listRowResults.UseCompatibleStateImageBehavior = false;
            this.listRowResults.View = System.Windows.Forms.View.Details;
            this.listRowResults.SelectedIndexChanged += new System.EventHandler(this.listRowResults_SelectedIndexChanged);
            this.listRowResults.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listRowResults_KeyDown);
            // 
            // colRowAddress
            // 
            this.colRowAddress.Text = "Row";
            this.colRowAddress.Width = 120;
            // 
            // colRowStatus
            // 
            this.colRowStatus.Text = "Status";
            this.colRowStatus.Width = 120;
            // 
            // colRowDetail
            // 
            this.colRowDetail.Text = "Details";
            this.colRowDetail.Width = 280;
            // 
            // lblRows
            // 
            this.lblRows.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblRows.Font = new System.Drawing.Font("Calibri", 10F, System.Drawing.FontStyle.Bold);
            this.lblRows.Location = new System.Drawing.Point(0, 0);
            this.lblRows.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblRows.Name = "lblRows";
            this.lblRows.Padding = new System.Windows.Forms.Padding(5, 5, 0, 5);
            this.lblRows.Size = new System.Drawing.Size(562, 28);
            this.lblRows.TabIndex = 0;
            this.lblRows.Text = "Rows";
            // 
            // listGroupResults
            // 
            this.listGroupResults.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listGroupResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colGroupAddress,
            this.colGroupPattern,
            this.colGroupStatus});
            this.listGroupResults.Font = new System.Drawing.Font("Calibri", 10F);
            this.listGroupResults.FullRowSelect = true;
            this.listGroupResults.HideSelection = false;
            this.listGroupResults.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.listGroupResults.MultiSelect = false;
            this.listGroupResults.Name = "listGroupResults";
            this.listGroupResults.TabIndex = 1;
            this.listGroupResults.UseCompatibleStateImageBehavior = false;
            this.listGroupResults.View = System.Windows.Forms.View.Details;
            this.listGroupResults.SelectedIndexChanged += new System.EventHandler(this.listGroupResults_SelectedIndexChanged);
            this.listGroupResults.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listGroupResults_KeyDown);
            // 
            // colGroupAddress
            // 
            this.colGroupAddress.Text = "Group Range";
            this.colGroupAddress.Width = 120;
            // 
            // colGroupPattern
            // 
            this.colGroupPattern.Text = "Pattern";
            this.colGroupPattern.Width = 240;
            // 
            // colGroupStatus
            // 
            this.colGroupStatus.Text = "Pattern Group";
            this.colGroupStatus.Width = 120;
            // 
            // lblGroups
            // 
            this.lblGroups.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblGroups.Font = new System.Drawing.Font("Calibri", 10F, System.Drawing.FontStyle.Bold);
            this.lblGroups.Location = new System.Drawing.Point(0, 0);
            this.lblGroups.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.lblGroups.Name = "lblGroups";
            this.lblGroups.Padding = new System.Windows.Forms.Padding(5, 5, 0, 5);
            this.lblGroups.Size = new System.Drawing.Size(562, 28);
            this.lblGroups.TabIndex = 0;
            this.lblGroups.Text = "Pattern Groups";
            // 
            // ConsistencyForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(562, 520);
            this.Controls.Add(this.splitMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "ConsistencyForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Consistency Check";
            this.TopMost = true;
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.SplitContainer splitMain;
        private System.Windows.Forms.Label lblRows;
        private System.Windows.Forms.ListView listRowResults;
        private System.Windows.Forms.ColumnHeader colRowAddress;
        private System.Windows.Forms.ColumnHeader colRowStatus;
        private System.Windows.Forms.ColumnHeader colRowDetail;
        private System.Windows.Forms.Label lblGroups;
        private System.Windows.Forms.ListView listGroupResults;
        private System.Windows.Forms.ColumnHeader colGroupAddress;
        private System.Windows.Forms.ColumnHeader colGroupPattern;
        private System.Windows.Forms.ColumnHeader colGroupStatus;
    }
}
