using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;


namespace FormulaTracerVSTO
{
    partial class FormulaEditForm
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

        private System.Windows.Forms.Label lblTarget;
        private System.Windows.Forms.RichTextBox rtbFormula;
        private System.Windows.Forms.Button btnInsertCurrentCell;
        private System.Windows.Forms.Button btnCheckFormula;
        private System.Windows.Forms.Label lblPreviewCaption;
        private System.Windows.Forms.Label lblPreviewResult;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnHelp;

        private System.Windows.Forms.Label lblSelection;

        private void InitializeComponent()
        {
            this.lblTarget = new System.Windows.Forms.Label();
            this.rtbFormula = new System.Windows.Forms.RichTextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.lblPreviewResult = new System.Windows.Forms.Label();
            this.lblPreviewCaption = new System.Windows.Forms.Label();
            this.btnCheckFormula = new System.Windows.Forms.Button();
            this.btnInsertCurrentCell = new System.Windows.Forms.Button();
            this.btnHelp = new System.Windows.Forms.Button();
            this.lblSelection = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTarget
            // 
            this.lblTarget.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblTarget.AutoEllipsis = true;
            this.lblTarget.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblTarget.Font = new System.Drawing.Font("Calibri", 10F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))));
            this.lblTarget.ForeColor = System.Drawing.Color.Blue;
            this.lblTarget.Location = new System.Drawing.Point(14, 11);
            this.lblTarget.Name = "lblTarget";
            this.lblTarget.Size = new System.Drawing.Size(360, 25);
            this.lblTarget.TabIndex = 10;
            this.lblTarget.Click += new System.EventHandler(this.lblTarget_Click);
            // 
            // rtbFormula
            // 
            this.rtbFormula.AcceptsTab = true;
            this.rtbFormula.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbFormula.DetectUrls = false;
            this.rtbFormula.Font = new System.Drawing.Font("Consolas", 10F);
            this.rtbFormula.HideSelection = false;
            this.rtbFormula.Location = new System.Drawing.Point(14, 40);
            this.rtbFormula.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.rtbFormula.Name = "rtbFormula";
            this.rtbFormula.Size = new System.Drawing.Size(481, 149);
            this.rtbFormula.TabIndex = 1;
            this.rtbFormula.Text = "";
            this.rtbFormula.KeyDown += new System.Windows.Forms.KeyEventHandler(this.rtbFormula_KeyDown);

            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Font = new System.Drawing.Font("Calibri", 9F);
            this.btnCancel.Location = new System.Drawing.Point(409, 278);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 30);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel (Esc)";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Font = new System.Drawing.Font("Calibri", 9F);
            this.btnSave.Location = new System.Drawing.Point(317, 278);
            this.btnSave.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(100, 30);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "Save (&Enter)";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // lblPreviewResult
            // 
            this.lblPreviewResult.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPreviewResult.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblPreviewResult.Font = new System.Drawing.Font("Calibri", 9F);
            this.lblPreviewResult.Location = new System.Drawing.Point(121, 235);
            this.lblPreviewResult.Name = "lblPreviewResult";
            this.lblPreviewResult.Size = new System.Drawing.Size(374, 24);
            this.lblPreviewResult.TabIndex = 5;
            this.lblPreviewResult.Text = "(not checked yet)";
            this.lblPreviewResult.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblPreviewCaption
            // 
            this.lblPreviewCaption.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblPreviewCaption.AutoSize = true;
            this.lblPreviewCaption.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Bold);
            this.lblPreviewCaption.Location = new System.Drawing.Point(14, 238);
            this.lblPreviewCaption.Name = "lblPreviewCaption";
            this.lblPreviewCaption.Size = new System.Drawing.Size(102, 18);
            this.lblPreviewCaption.TabIndex = 4;
            this.lblPreviewCaption.Text = "Preview result:";
            // 
            // btnCheckFormula
            // 
            this.btnCheckFormula.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCheckFormula.Font = new System.Drawing.Font("Calibri", 9F);
            this.btnCheckFormula.Location = new System.Drawing.Point(203, 198);
            this.btnCheckFormula.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCheckFormula.Name = "btnCheckFormula";
            this.btnCheckFormula.Size = new System.Drawing.Size(137, 30);
            this.btnCheckFormula.TabIndex = 3;
            this.btnCheckFormula.Text = "Preview Result (&C)";
            this.btnCheckFormula.UseVisualStyleBackColor = true;
            this.btnCheckFormula.Click += new System.EventHandler(this.btnCheckFormula_Click);
            // 
            // btnInsertCurrentCell
            // 
            this.btnInsertCurrentCell.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnInsertCurrentCell.Font = new System.Drawing.Font("Calibri", 9F);
            this.btnInsertCurrentCell.Location = new System.Drawing.Point(14, 198);
            this.btnInsertCurrentCell.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnInsertCurrentCell.Name = "btnInsertCurrentCell";
            this.btnInsertCurrentCell.Size = new System.Drawing.Size(183, 30);
            this.btnInsertCurrentCell.TabIndex = 2;
            this.btnInsertCurrentCell.Text = "Insert Active Cell (&I)";
            this.btnInsertCurrentCell.UseVisualStyleBackColor = true;
            this.btnInsertCurrentCell.Click += new System.EventHandler(this.btnInsertCurrentCell_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelp.Font = new System.Drawing.Font("Calibri", 8.25F);
            this.btnHelp.Location = new System.Drawing.Point(430, 11);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(64, 23);
            this.btnHelp.TabIndex = 9;
            this.btnHelp.Text = "Help";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // lblSelection
            // 
            this.lblSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSelection.AutoSize = true;
            this.lblSelection.Font = new System.Drawing.Font("Arial", 12F);
            this.lblSelection.Location = new System.Drawing.Point(405, 11);
            this.lblSelection.Margin = new System.Windows.Forms.Padding(0);
            this.lblSelection.Name = "lblSelection";
            this.lblSelection.Size = new System.Drawing.Size(22, 23);
            this.lblSelection.TabIndex = 11;
            this.lblSelection.Text = "●";
            this.lblSelection.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormulaEditForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(507, 321);
            this.Controls.Add(this.lblSelection);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.lblTarget);
            this.Controls.Add(this.rtbFormula);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.lblPreviewResult);
            this.Controls.Add(this.lblPreviewCaption);
            this.Controls.Add(this.btnCheckFormula);
            this.Controls.Add(this.btnInsertCurrentCell);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FormulaEditForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Formula Editor";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        public const int EM_SETCHARFORMAT = 0x0444;
        public const int SCF_SELECTION = 0x0001;
        public const uint CFM_COLOR = 0x40000000;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CHARFORMAT2 lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CHARFORMAT2
        {
            public uint cbSize;
            public uint dwMask;
            public uint dwEffects;
            public int yHeight;
            public int yOffset;
            public int crTextColor;
            public byte bCharSet;
            public byte bPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szFaceName;
            public ushort wWeight;
            public ushort sSpacing;
            public int crBackColor;
            public int lcid;
            public int dwReserved;
            public short sStyle;
            public short wKerning;
            public byte bUnderlineType;
            public byte bAnimation;
            public byte bRevAuthor;
            public byte bReserved1;
        }


        public const int EM_SETREDRAW = 0x000B;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg,
            IntPtr wParam, IntPtr lParam);

        string lastRebuildFormula = null;
        bool _isRebuilding;

        // Set of addresses collected from the tree (for dummy formulas and precedent arrows)
        private List<AddressInfo> _addressInfos;


        // Stateful parser
        private bool _isHandlingSelectionChange = false;    // Prevent re-entry while SelectionChange is being processed
        string _lastChangedText = null;        // While the form is open, if Text doesn't actually change, no processing should happen.

        TextState _initialPointState = null;
    }
}
