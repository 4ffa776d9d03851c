namespace gwServer
{
    partial class Main
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.tsbAdd = new System.Windows.Forms.ToolStripButton();
            this.tsbUpgrade = new System.Windows.Forms.ToolStripButton();
            this.tsbExit = new System.Windows.Forms.ToolStripButton();
            this.dgvGateway = new System.Windows.Forms.DataGridView();
            this.cmsGateway = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.dgvInterface = new System.Windows.Forms.DataGridView();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.toolStrip.SuspendLayout();
            this.cmsGateway.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvGateway)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvInterface)).BeginInit();
            this.SuspendLayout();
            //
            // toolStrip
            //
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbAdd,
            this.tsbUpgrade,
            this.tsbExit});
            this.toolStrip.Name = "toolStrip";
            //
            // tsbAdd
            //
            this.tsbAdd.Image = global::gwServer.Properties.Resources.add;
            this.tsbAdd.Name = "tsbAdd";
            this.tsbAdd.Text = "添加网关";
            this.tsbAdd.Click += new System.EventHandler(this.tsbAdd_Click);
            //
            // tsbUpgrade
            //
            this.tsbUpgrade.Name = "tsbUpgrade";
            this.tsbUpgrade.Text = "升级";
            this.tsbUpgrade.Click += new System.EventHandler(this.tsbUpgrade_Click);
            //
            // tsbExit
            //
            this.tsbExit.Image = global::gwServer.Properties.Resources.exit;
            this.tsbExit.Name = "tsbExit";
            this.tsbExit.Text = "退出";
            this.tsbExit.Click += new System.EventHandler(this.tsbExit_Click);
            //
            // dgvGateway
            //
            this.dgvGateway.AllowUserToAddRows = false;
            this.dgvGateway.AllowUserToDeleteRows = false;
            this.dgvGateway.ContextMenuStrip = this.cmsGateway;
            this.dgvGateway.Dock = System.Windows.Forms.DockStyle.Top;
            this.dgvGateway.Height = 180;
            this.dgvGateway.MultiSelect = false;
            this.dgvGateway.Name = "dgvGateway";
            this.dgvGateway.ReadOnly = true;
            this.dgvGateway.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            //
            // cmsGateway
            //
            this.cmsGateway.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiEdit,
            this.tsmiDelete});
            this.cmsGateway.Name = "cmsGateway";
            //
            // tsmiEdit
            //
            this.tsmiEdit.Name = "tsmiEdit";
            this.tsmiEdit.Text = "编辑网关";
            this.tsmiEdit.Click += new System.EventHandler(this.tsmiEdit_Click);
            //
            // tsmiDelete
            //
            this.tsmiDelete.Name = "tsmiDelete";
            this.tsmiDelete.Text = "删除网关";
            this.tsmiDelete.Click += new System.EventHandler(this.tsmiDelete_Click);
            //
            // dgvInterface
            //
            this.dgvInterface.AllowUserToAddRows = false;
            this.dgvInterface.AllowUserToDeleteRows = false;
            this.dgvInterface.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvInterface.MultiSelect = false;
            this.dgvInterface.Name = "dgvInterface";
            this.dgvInterface.ReadOnly = true;
            this.dgvInterface.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvInterface.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvInterface_CellDoubleClick);
            //
            // txtLog
            //
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtLog.Height = 160;
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            //
            // Main
            //
            this.ClientSize = new System.Drawing.Size(800, 560);
            this.Controls.Add(this.dgvInterface);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.dgvGateway);
            this.Controls.Add(this.toolStrip);
            this.Name = "Main";
            this.Text = "网关服务";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.cmsGateway.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvGateway)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvInterface)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip toolStrip;
        internal System.Windows.Forms.ToolStripButton tsbAdd;
        internal System.Windows.Forms.ToolStripButton tsbUpgrade;
        internal System.Windows.Forms.ToolStripButton tsbExit;
        internal System.Windows.Forms.DataGridView dgvGateway;
        private System.Windows.Forms.ContextMenuStrip cmsGateway;
        internal System.Windows.Forms.ToolStripMenuItem tsmiEdit;
        internal System.Windows.Forms.ToolStripMenuItem tsmiDelete;
        internal System.Windows.Forms.DataGridView dgvInterface;
        internal System.Windows.Forms.TextBox txtLog;
    }
}
