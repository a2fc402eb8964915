/*
 * Modal editor for a RuntimePasswordPolicy. The constructor copies the policy's values into the
 * controls, and GetPasswordPolicySettings writes them back into that same object. Two checkboxes
 * enable or disable their group boxes. The length and unique-character spinners limit each other,
 * so the unique count can never exceed the length.
 */
using System;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor.PasswordPolicy
{
    public partial class PasswordPolicyDialog : Form
    {
        private RuntimePasswordPolicy _settings;

        /// <summary>
        /// With a null policy the controls keep their designer defaults, and
        /// GetPasswordPolicySettings later returns null.
        /// </summary>
        public PasswordPolicyDialog(RuntimePasswordPolicy settings)
        {
            InitializeComponent();

            this._settings = settings;
            
            if (settings == null)
                return;
            

            cbPwPlcyActive.Checked = settings.PasswordPolicyActive;
            // Called by hand because CheckedChanged only fires when the value actually changes. A
            // false policy flag on an unchecked box would otherwise leave the group's Enabled
            // state unsynchronised.
            PwPlcyActiveCheckedChanged(null, null);
            // Length is set before the unique count because its ValueChanged handler raises the
            // unique spinner's Maximum. For example, length 8 allows unique up to 8, then unique 5
            // raises the length Minimum to 5.
            nbPwLength.Value = (decimal) settings.PasswordLength;
            nbNumOfUniqueChars.Value = (decimal) settings.PasswordUniqueCharacters;
            cbRequiresLowercase.Checked = settings.PasswordRequiresLowercase;
            cbRequiresUppercase.Checked = settings.PasswordRequiresUppercase;
            cbRequiresDigit.Checked = settings.PasswordRequiresDigits;
            cbRequiresSpecial.Checked = settings.PasswordRequiresSpecial;
            cbNoUsername.Checked = settings.PasswordNoUsername;
            
            cbLoginLockActive.Checked = settings.LoginLockActive;
            LoginLockActiveCheckedChanged(null, null);
            // Null entries are skipped. The drop-down only offers the scopes the policy supplies.
            if (settings.LoginLockScopes != null && settings.LoginLockScopes.Count > 0)
            {
                foreach (string scope in settings.LoginLockScopes)
                {
                    if (scope != null)
                        cobLoginLockScope.Items.Add(scope);
                }
            }
            cobLoginLockScope.Text = settings.LoginLockScope;
            nbLoginLockMaxRetries.Value = settings.LoginLockMaxRetries;
            nbLoginLockTimeout.Value = settings.LoginLockTimeoutSec;
        }

        /// <summary>
        /// Updates the object given to the constructor in place and returns that same reference
        /// rather than a copy.
        /// </summary>
        public RuntimePasswordPolicy GetPasswordPolicySettings()
        {
            if (_settings != null)
            {
                _settings.PasswordPolicyActive = cbPwPlcyActive.Checked;
                _settings.PasswordLength = decimal.ToInt32(nbPwLength.Value);
                _settings.PasswordUniqueCharacters = decimal.ToInt32(nbNumOfUniqueChars.Value);
                _settings.PasswordRequiresLowercase = cbRequiresLowercase.Checked;
                _settings.PasswordRequiresUppercase = cbRequiresUppercase.Checked;
                _settings.PasswordRequiresDigits = cbRequiresDigit.Checked;
                _settings.PasswordRequiresSpecial = cbRequiresSpecial.Checked;
                _settings.PasswordNoUsername = cbNoUsername.Checked;

                _settings.LoginLockActive = cbLoginLockActive.Checked;
                _settings.LoginLockScope = cobLoginLockScope.Text;
                _settings.LoginLockMaxRetries = decimal.ToInt32(nbLoginLockMaxRetries.Value);
                _settings.LoginLockTimeoutSec = decimal.ToInt32(nbLoginLockTimeout.Value);
            }
            
            return _settings;
        }

        private void PwPlcyActiveCheckedChanged(object sender, EventArgs e)
        {
            groupPasswordPolicy.Enabled = cbPwPlcyActive.Checked;
        }

        /// <summary>
        /// Keeps the unique-character count no larger than the password length.
        /// </summary>
        private void PwLengthValueChanged(object sender, EventArgs e)
        {
            this.nbNumOfUniqueChars.Maximum = this.nbPwLength.Value;
        }

        /// <summary>
        /// Keeps the password length no smaller than the unique-character count.
        /// </summary>
        private void NumOfUniqueCharsValueChanged(object sender, EventArgs e)
        {
            this.nbPwLength.Minimum = this.nbNumOfUniqueChars.Value;
        }

        private void LoginLockActiveCheckedChanged(object sender, EventArgs e)
        {
            groupLoginLock.Enabled = cbLoginLockActive.Checked;
        }
    }
}
