namespace CommunicationWizard
{
    partial class Page_2LAN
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Page_2LAN));
            this.lstSearchResult = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colIP = new System.Windows.Forms.ColumnHeader();
            this.colMAC = new System.Windows.Forms.ColumnHeader();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.picSearchAnim = new System.Windows.Forms.PictureBox();
            this.lblSearching = new System.Windows.Forms.Label();
            this.btnAdvanced = new System.Windows.Forms.Button();
            this.grpSearch = new System.Windows.Forms.GroupBox();
            this.grpManual = new System.Windows.Forms.GroupBox();
            this.lblIP = new System.Windows.Forms.Label();
            this.txtIP = new System.Windows.Forms.TextBox();
            this.radioManual = new System.Windows.Forms.RadioButton();
            this.radioSearch = new System.Windows.Forms.RadioButton();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.picSearchAnim)).BeginInit();
            this.grpSearch.SuspendLayout();
            this.grpManual.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // Banner
            // 
            this.Banner.AccessibleDescription = null;
            this.Banner.AccessibleName = null;
            resources.ApplyResources(this.Banner, "Banner");
            this.Banner.BackgroundImage = null;
            this.errorProvider1.SetError(this.Banner, resources.GetString("Banner.Error"));
            this.Banner.Font = null;
            this.errorProvider1.SetIconAlignment(this.Banner, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("Banner.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.Banner, ((int)(resources.GetObject("Banner.IconPadding"))));
            // 
            // lstSearchResult
            // 
            this.lstSearchResult.AccessibleDescription = null;
            this.lstSearchResult.AccessibleName = null;
            resources.ApplyResources(this.lstSearchResult, "lstSearchResult");
            this.lstSearchResult.BackgroundImage = null;
            this.lstSearchResult.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colIP,
            this.colMAC});
            this.errorProvider1.SetError(this.lstSearchResult, resources.GetString("lstSearchResult.Error"));
            this.lstSearchResult.Font = null;
            this.lstSearchResult.FullRowSelect = true;
            this.lstSearchResult.GridLines = true;
            this.lstSearchResult.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lstSearchResult.HideSelection = false;
            this.errorProvider1.SetIconAlignment(this.lstSearchResult, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("lstSearchResult.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.lstSearchResult, ((int)(resources.GetObject("lstSearchResult.IconPadding"))));
            this.lstSearchResult.MultiSelect = false;
            this.lstSearchResult.Name = "lstSearchResult";
            this.lstSearchResult.UseCompatibleStateImageBehavior = false;
            this.lstSearchResult.View = System.Windows.Forms.View.Details;
            // 
            // colName
            // 
            resources.ApplyResources(this.colName, "colName");
            // 
            // colIP
            // 
            resources.ApplyResources(this.colIP, "colIP");
            // 
            // colMAC
            // 
            resources.ApplyResources(this.colMAC, "colMAC");
            // 
            // btnRefresh
            // 
            this.btnRefresh.AccessibleDescription = null;
            this.btnRefresh.AccessibleName = null;
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.BackgroundImage = null;
            this.errorProvider1.SetError(this.btnRefresh, resources.GetString("btnRefresh.Error"));
            this.btnRefresh.Font = null;
            this.errorProvider1.SetIconAlignment(this.btnRefresh, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnRefresh.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.btnRefresh, ((int)(resources.GetObject("btnRefresh.IconPadding"))));
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // picSearchAnim
            // 
            this.picSearchAnim.AccessibleDescription = null;
            this.picSearchAnim.AccessibleName = null;
            resources.ApplyResources(this.picSearchAnim, "picSearchAnim");
            this.picSearchAnim.BackgroundImage = null;
            this.errorProvider1.SetError(this.picSearchAnim, resources.GetString("picSearchAnim.Error"));
            this.picSearchAnim.Font = null;
            this.errorProvider1.SetIconAlignment(this.picSearchAnim, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("picSearchAnim.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.picSearchAnim, ((int)(resources.GetObject("picSearchAnim.IconPadding"))));
            this.picSearchAnim.Image = global::CommunicationWizard.Properties.Resources.status_anim;
            this.picSearchAnim.ImageLocation = null;
            this.picSearchAnim.Name = "picSearchAnim";
            this.picSearchAnim.TabStop = false;
            // 
            // lblSearching
            // 
            this.lblSearching.AccessibleDescription = null;
            this.lblSearching.AccessibleName = null;
            resources.ApplyResources(this.lblSearching, "lblSearching");
            this.errorProvider1.SetError(this.lblSearching, resources.GetString("lblSearching.Error"));
            this.lblSearching.Font = null;
            this.lblSearching.ForeColor = System.Drawing.Color.Gray;
            this.errorProvider1.SetIconAlignment(this.lblSearching, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("lblSearching.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.lblSearching, ((int)(resources.GetObject("lblSearching.IconPadding"))));
            this.lblSearching.Name = "lblSearching";
            // 
            // btnAdvanced
            // 
            this.btnAdvanced.AccessibleDescription = null;
            this.btnAdvanced.AccessibleName = null;
            resources.ApplyResources(this.btnAdvanced, "btnAdvanced");
            this.btnAdvanced.BackgroundImage = null;
            this.errorProvider1.SetError(this.btnAdvanced, resources.GetString("btnAdvanced.Error"));
            this.btnAdvanced.Font = null;
            this.errorProvider1.SetIconAlignment(this.btnAdvanced, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnAdvanced.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.btnAdvanced, ((int)(resources.GetObject("btnAdvanced.IconPadding"))));
            this.btnAdvanced.Name = "btnAdvanced";
            this.btnAdvanced.UseVisualStyleBackColor = true;
            this.btnAdvanced.Click += new System.EventHandler(this.btnAdvanced_Click);
            // 
            // grpSearch
            // 
            this.grpSearch.AccessibleDescription = null;
            this.grpSearch.AccessibleName = null;
            resources.ApplyResources(this.grpSearch, "grpSearch");
            this.grpSearch.BackgroundImage = null;
            this.grpSearch.Controls.Add(this.btnRefresh);
            this.grpSearch.Controls.Add(this.lstSearchResult);
            this.grpSearch.Controls.Add(this.lblSearching);
            this.grpSearch.Controls.Add(this.btnAdvanced);
            this.grpSearch.Controls.Add(this.picSearchAnim);
            this.errorProvider1.SetError(this.grpSearch, resources.GetString("grpSearch.Error"));
            this.grpSearch.Font = null;
            this.errorProvider1.SetIconAlignment(this.grpSearch, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("grpSearch.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.grpSearch, ((int)(resources.GetObject("grpSearch.IconPadding"))));
            this.grpSearch.Name = "grpSearch";
            this.grpSearch.TabStop = false;
            // 
            // grpManual
            // 
            this.grpManual.AccessibleDescription = null;
            this.grpManual.AccessibleName = null;
            resources.ApplyResources(this.grpManual, "grpManual");
            this.grpManual.BackgroundImage = null;
            this.grpManual.Controls.Add(this.lblIP);
            this.grpManual.Controls.Add(this.txtIP);
            this.errorProvider1.SetError(this.grpManual, resources.GetString("grpManual.Error"));
            this.grpManual.Font = null;
            this.errorProvider1.SetIconAlignment(this.grpManual, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("grpManual.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.grpManual, ((int)(resources.GetObject("grpManual.IconPadding"))));
            this.grpManual.Name = "grpManual";
            this.grpManual.TabStop = false;
            // 
            // lblIP
            // 
            this.lblIP.AccessibleDescription = null;
            this.lblIP.AccessibleName = null;
            resources.ApplyResources(this.lblIP, "lblIP");
            this.errorProvider1.SetError(this.lblIP, resources.GetString("lblIP.Error"));
            this.lblIP.Font = null;
            this.errorProvider1.SetIconAlignment(this.lblIP, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("lblIP.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.lblIP, ((int)(resources.GetObject("lblIP.IconPadding"))));
            this.lblIP.Name = "lblIP";
            // 
            // txtIP
            // 
            this.txtIP.AccessibleDescription = null;
            this.txtIP.AccessibleName = null;
            resources.ApplyResources(this.txtIP, "txtIP");
            this.txtIP.BackgroundImage = null;
            this.errorProvider1.SetError(this.txtIP, resources.GetString("txtIP.Error"));
            this.txtIP.Font = null;
            this.errorProvider1.SetIconAlignment(this.txtIP, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("txtIP.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.txtIP, ((int)(resources.GetObject("txtIP.IconPadding"))));
            this.txtIP.Name = "txtIP";
            this.txtIP.TextChanged += new System.EventHandler(this.txtIP_TextChanged);
            // 
            // radioManual
            // 
            this.radioManual.AccessibleDescription = null;
            this.radioManual.AccessibleName = null;
            resources.ApplyResources(this.radioManual, "radioManual");
            this.radioManual.BackgroundImage = null;
            this.errorProvider1.SetError(this.radioManual, resources.GetString("radioManual.Error"));
            this.radioManual.Font = null;
            this.errorProvider1.SetIconAlignment(this.radioManual, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("radioManual.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.radioManual, ((int)(resources.GetObject("radioManual.IconPadding"))));
            this.radioManual.Name = "radioManual";
            this.radioManual.TabStop = true;
            this.radioManual.UseVisualStyleBackColor = true;
            this.radioManual.CheckedChanged += new System.EventHandler(this.InputMode_CheckedChanged);
            // 
            // radioSearch
            // 
            this.radioSearch.AccessibleDescription = null;
            this.radioSearch.AccessibleName = null;
            resources.ApplyResources(this.radioSearch, "radioSearch");
            this.radioSearch.BackgroundImage = null;
            this.errorProvider1.SetError(this.radioSearch, resources.GetString("radioSearch.Error"));
            this.radioSearch.Font = null;
            this.errorProvider1.SetIconAlignment(this.radioSearch, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("radioSearch.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this.radioSearch, ((int)(resources.GetObject("radioSearch.IconPadding"))));
            this.radioSearch.Name = "radioSearch";
            this.radioSearch.TabStop = true;
            this.radioSearch.UseVisualStyleBackColor = true;
            this.radioSearch.CheckedChanged += new System.EventHandler(this.InputMode_CheckedChanged);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            resources.ApplyResources(this.errorProvider1, "errorProvider1");
            // 
            // Page_2LAN
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.radioSearch);
            this.Controls.Add(this.radioManual);
            this.Controls.Add(this.grpManual);
            this.Controls.Add(this.grpSearch);
            this.errorProvider1.SetError(this, resources.GetString("$this.Error"));
            this.Font = null;
            this.errorProvider1.SetIconAlignment(this, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("$this.IconAlignment"))));
            this.errorProvider1.SetIconPadding(this, ((int)(resources.GetObject("$this.IconPadding"))));
            this.Name = "Page_2LAN";
            this.WizardBack += new Ralnevan.Wizard.Base.WizardPageEventHandler(this.Page_2LAN_WizardBack);
            this.WizardNext += new Ralnevan.Wizard.Base.WizardPageEventHandler(this.Page_2LAN_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.Page_2LAN_SetActive);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.grpSearch, 0);
            this.Controls.SetChildIndex(this.grpManual, 0);
            this.Controls.SetChildIndex(this.radioManual, 0);
            this.Controls.SetChildIndex(this.radioSearch, 0);
            ((System.ComponentModel.ISupportInitialize)(this.picSearchAnim)).EndInit();
            this.grpSearch.ResumeLayout(false);
            this.grpSearch.PerformLayout();
            this.grpManual.ResumeLayout(false);
            this.grpManual.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ListView lstSearchResult;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colIP;
        private System.Windows.Forms.ColumnHeader colMAC;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.PictureBox picSearchAnim;
        private System.Windows.Forms.Label lblSearching;
        private System.Windows.Forms.Button btnAdvanced;
        private System.Windows.Forms.GroupBox grpSearch;
        private System.Windows.Forms.GroupBox grpManual;
        private System.Windows.Forms.RadioButton radioManual;
        private System.Windows.Forms.RadioButton radioSearch;
        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.TextBox txtIP;
        private System.Windows.Forms.ErrorProvider errorProvider1;
    }
}
