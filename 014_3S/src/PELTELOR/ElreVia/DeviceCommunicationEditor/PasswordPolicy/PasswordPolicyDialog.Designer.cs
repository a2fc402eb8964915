namespace PELTELOR.ElreVia.DeviceCommunicationEditor.PasswordPolicy
{
    partial class PasswordPolicyDialog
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PasswordPolicyDialog));
            this.cbPwPlcyActive = new System.Windows.Forms.CheckBox();
            this.groupPasswordPolicy = new System.Windows.Forms.GroupBox();
            this.cbNoUsername = new System.Windows.Forms.CheckBox();
            this.lbNoUsername = new System.Windows.Forms.Label();
            this.cbRequiresSpecial = new System.Windows.Forms.CheckBox();
            this.lbRequiresSpecial = new System.Windows.Forms.Label();
            this.cbRequiresDigit = new System.Windows.Forms.CheckBox();
            this.lbRequiresDigit = new System.Windows.Forms.Label();
            this.cbRequiresUppercase = new System.Windows.Forms.CheckBox();
            this.lbRequiresUppercase = new System.Windows.Forms.Label();
            this.cbRequiresLowercase = new System.Windows.Forms.CheckBox();
            this.lbRequiresLowercase = new System.Windows.Forms.Label();
            this.nbNumOfUniqueChars = new System.Windows.Forms.NumericUpDown();
            this.lbNumOfUniqueChars = new System.Windows.Forms.Label();
            this.nbPwLength = new System.Windows.Forms.NumericUpDown();
            this.lbPwLength = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.cbLoginLockActive = new System.Windows.Forms.CheckBox();
            this.groupLoginLock = new System.Windows.Forms.GroupBox();
            this.lbLoginLockTimeout = new System.Windows.Forms.Label();
            this.nbLoginLockTimeout = new System.Windows.Forms.NumericUpDown();
            this.nbLoginLockMaxRetries = new System.Windows.Forms.NumericUpDown();
            this.lbLoginLockMaxRetries = new System.Windows.Forms.Label();
            this.cobLoginLockScope = new System.Windows.Forms.ComboBox();
            this.lbLoginLockScope = new System.Windows.Forms.Label();
            this.groupPasswordPolicy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbNumOfUniqueChars)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbPwLength)).BeginInit();
            this.groupLoginLock.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbLoginLockTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbLoginLockMaxRetries)).BeginInit();
            this.SuspendLayout();
            // 
            // cbPwPlcyActive
            // 
            resources.ApplyResources(this.cbPwPlcyActive, "cbPwPlcyActive");
            this.cbPwPlcyActive.Name = "cbPwPlcyActive";
            this.cbPwPlcyActive.UseVisualStyleBackColor = true;
            this.cbPwPlcyActive.CheckedChanged += new System.EventHandler(this.PwPlcyActiveCheckedChanged);
            // 
            // groupPasswordPolicy
            // 
            resources.ApplyResources(this.groupPasswordPolicy, "groupPasswordPolicy");
            this.groupPasswordPolicy.Controls.Add(this.cbNoUsername);
            this.groupPasswordPolicy.Controls.Add(this.lbNoUsername);
            this.groupPasswordPolicy.Controls.Add(this.cbRequiresSpecial);
            this.groupPasswordPolicy.Controls.Add(this.lbRequiresSpecial);
            this.groupPasswordPolicy.Controls.Add(this.cbRequiresDigit);
            this.groupPasswordPolicy.Controls.Add(this.lbRequiresDigit);
            this.groupPasswordPolicy.Controls.Add(this.cbRequiresUppercase);
            this.groupPasswordPolicy.Controls.Add(this.lbRequiresUppercase);
            this.groupPasswordPolicy.Controls.Add(this.cbRequiresLowercase);
            this.groupPasswordPolicy.Controls.Add(this.lbRequiresLowercase);
            this.groupPasswordPolicy.Controls.Add(this.nbNumOfUniqueChars);
            this.groupPasswordPolicy.Controls.Add(this.lbNumOfUniqueChars);
            this.groupPasswordPolicy.Controls.Add(this.nbPwLength);
            this.groupPasswordPolicy.Controls.Add(this.lbPwLength);
            this.groupPasswordPolicy.Name = "groupPasswordPolicy";
            this.groupPasswordPolicy.TabStop = false;
            // 
            // cbNoUsername
            // 
            resources.ApplyResources(this.cbNoUsername, "cbNoUsername");
            this.cbNoUsername.Name = "cbNoUsername";
            this.cbNoUsername.UseVisualStyleBackColor = true;
            // 
            // lbNoUsername
            // 
            resources.ApplyResources(this.lbNoUsername, "lbNoUsername");
            this.lbNoUsername.Name = "lbNoUsername";
            // 
            // cbRequiresSpecial
            // 
            resources.ApplyResources(this.cbRequiresSpecial, "cbRequiresSpecial");
            this.cbRequiresSpecial.Name = "cbRequiresSpecial";
            this.cbRequiresSpecial.UseVisualStyleBackColor = true;
            // 
            // lbRequiresSpecial
            // 
            resources.ApplyResources(this.lbRequiresSpecial, "lbRequiresSpecial");
            this.lbRequiresSpecial.Name = "lbRequiresSpecial";
            // 
            // cbRequiresDigit
            // 
            resources.ApplyResources(this.cbRequiresDigit, "cbRequiresDigit");
            this.cbRequiresDigit.Name = "cbRequiresDigit";
            this.cbRequiresDigit.UseVisualStyleBackColor = true;
            // 
            // lbRequiresDigit
            // 
            resources.ApplyResources(this.lbRequiresDigit, "lbRequiresDigit");
            this.lbRequiresDigit.Name = "lbRequiresDigit";
            // 
            // cbRequiresUppercase
            // 
            resources.ApplyResources(this.cbRequiresUppercase, "cbRequiresUppercase");
            this.cbRequiresUppercase.Name = "cbRequiresUppercase";
            this.cbRequiresUppercase.UseVisualStyleBackColor = true;
            // 
            // lbRequiresUppercase
            // 
            resources.ApplyResources(this.lbRequiresUppercase, "lbRequiresUppercase");
            this.lbRequiresUppercase.Name = "lbRequiresUppercase";
            // 
            // cbRequiresLowercase
            // 
            resources.ApplyResources(this.cbRequiresLowercase, "cbRequiresLowercase");
            this.cbRequiresLowercase.Name = "cbRequiresLowercase";
            this.cbRequiresLowercase.UseVisualStyleBackColor = true;
            // 
            // lbRequiresLowercase
            // 
            resources.ApplyResources(this.lbRequiresLowercase, "lbRequiresLowercase");
            this.lbRequiresLowercase.Name = "lbRequiresLowercase";
            // 
            // nbNumOfUniqueChars
            // 
            resources.ApplyResources(this.nbNumOfUniqueChars, "nbNumOfUniqueChars");
            this.nbNumOfUniqueChars.Name = "nbNumOfUniqueChars";
            this.nbNumOfUniqueChars.ValueChanged += new System.EventHandler(this.NumOfUniqueCharsValueChanged);
            // 
            // lbNumOfUniqueChars
            // 
            resources.ApplyResources(this.lbNumOfUniqueChars, "lbNumOfUniqueChars");
            this.lbNumOfUniqueChars.Name = "lbNumOfUniqueChars";
            // 
            // nbPwLength
            // 
            resources.ApplyResources(this.nbPwLength, "nbPwLength");
            this.nbPwLength.Name = "nbPwLength";
            this.nbPwLength.ValueChanged += new System.EventHandler(this.PwLengthValueChanged);
            // 
            // lbPwLength
            // 
            resources.ApplyResources(this.lbPwLength, "lbPwLength");
            this.lbPwLength.Name = "lbPwLength";
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // cbLoginLockActive
            // 
            resources.ApplyResources(this.cbLoginLockActive, "cbLoginLockActive");
            this.cbLoginLockActive.Name = "cbLoginLockActive";
            this.cbLoginLockActive.UseVisualStyleBackColor = true;
            this.cbLoginLockActive.CheckedChanged += new System.EventHandler(this.LoginLockActiveCheckedChanged);
            // 
            // groupLoginLock
            // 
            resources.ApplyResources(this.groupLoginLock, "groupLoginLock");
            this.groupLoginLock.Controls.Add(this.lbLoginLockTimeout);
            this.groupLoginLock.Controls.Add(this.nbLoginLockTimeout);
            this.groupLoginLock.Controls.Add(this.nbLoginLockMaxRetries);
            this.groupLoginLock.Controls.Add(this.lbLoginLockMaxRetries);
            this.groupLoginLock.Controls.Add(this.cobLoginLockScope);
            this.groupLoginLock.Controls.Add(this.lbLoginLockScope);
            this.groupLoginLock.Name = "groupLoginLock";
            this.groupLoginLock.TabStop = false;
            // 
            // lbLoginLockTimeout
            // 
            resources.ApplyResources(this.lbLoginLockTimeout, "lbLoginLockTimeout");
            this.lbLoginLockTimeout.Name = "lbLoginLockTimeout";
            // 
            // nbLoginLockTimeout
            // 
            resources.ApplyResources(this.nbLoginLockTimeout, "nbLoginLockTimeout");
            this.nbLoginLockTimeout.Maximum = new decimal(new int[] {
            4000000,
            0,
            0,
            0});
            this.nbLoginLockTimeout.Name = "nbLoginLockTimeout";
            // 
            // nbLoginLockMaxRetries
            // 
            resources.ApplyResources(this.nbLoginLockMaxRetries, "nbLoginLockMaxRetries");
            this.nbLoginLockMaxRetries.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.nbLoginLockMaxRetries.Name = "nbLoginLockMaxRetries";
            // 
            // lbLoginLockMaxRetries
            // 
            resources.ApplyResources(this.lbLoginLockMaxRetries, "lbLoginLockMaxRetries");
            this.lbLoginLockMaxRetries.Name = "lbLoginLockMaxRetries";
            // 
            // cobLoginLockScope
            // 
            this.cobLoginLockScope.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cobLoginLockScope.FormattingEnabled = true;
            resources.ApplyResources(this.cobLoginLockScope, "cobLoginLockScope");
            this.cobLoginLockScope.Name = "cobLoginLockScope";
            // 
            // lbLoginLockScope
            // 
            resources.ApplyResources(this.lbLoginLockScope, "lbLoginLockScope");
            this.lbLoginLockScope.Name = "lbLoginLockScope";
            // 
            // PasswordPolicyDialog
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.groupLoginLock);
            this.Controls.Add(this.cbLoginLockActive);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupPasswordPolicy);
            this.Controls.Add(this.cbPwPlcyActive);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "PasswordPolicyDialog";
            this.groupPasswordPolicy.ResumeLayout(false);
            this.groupPasswordPolicy.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbNumOfUniqueChars)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbPwLength)).EndInit();
            this.groupLoginLock.ResumeLayout(false);
            this.groupLoginLock.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbLoginLockTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbLoginLockMaxRetries)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox cbPwPlcyActive;
        private System.Windows.Forms.GroupBox groupPasswordPolicy;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.NumericUpDown nbPwLength;
        private System.Windows.Forms.Label lbPwLength;
        private System.Windows.Forms.NumericUpDown nbNumOfUniqueChars;
        private System.Windows.Forms.Label lbNumOfUniqueChars;
        private System.Windows.Forms.CheckBox cbRequiresLowercase;
        private System.Windows.Forms.Label lbRequiresLowercase;
        private System.Windows.Forms.CheckBox cbRequiresUppercase;
        private System.Windows.Forms.Label lbRequiresUppercase;
        private System.Windows.Forms.Label lbRequiresDigit;
        private System.Windows.Forms.CheckBox cbRequiresDigit;
        private System.Windows.Forms.CheckBox cbRequiresSpecial;
        private System.Windows.Forms.Label lbRequiresSpecial;
        private System.Windows.Forms.CheckBox cbNoUsername;
        private System.Windows.Forms.Label lbNoUsername;
        private System.Windows.Forms.CheckBox cbLoginLockActive;
        private System.Windows.Forms.GroupBox groupLoginLock;
        private System.Windows.Forms.Label lbLoginLockScope;
        private System.Windows.Forms.ComboBox cobLoginLockScope;
        private System.Windows.Forms.Label lbLoginLockTimeout;
        private System.Windows.Forms.NumericUpDown nbLoginLockTimeout;
        private System.Windows.Forms.NumericUpDown nbLoginLockMaxRetries;
        private System.Windows.Forms.Label lbLoginLockMaxRetries;
    }
}
