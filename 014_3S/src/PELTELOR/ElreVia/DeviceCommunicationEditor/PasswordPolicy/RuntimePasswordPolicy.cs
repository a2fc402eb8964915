/*
 * Maps a runtime's password policy and login lock between typed properties and security settings,
 * using fixed key names. InitializeFromSecuritySettings parses the text values of the given
 * settings into the properties. UpdateSecuritySettings formats the properties back into the same
 * setting objects. Without a prior Initialize, an update writes the property defaults, for example
 * a length of 8 and a null scope.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.DeviceCommunicationEditor.PasswordPolicy
{
    using PELTELOR.ElreVia.Core.Online;

    /// <summary>
    /// The password policy and login lock of a runtime, read from and written to its security settings.
    /// Settings the runtime does not have keep the defaults here and are not written.
    /// </summary>
    public class RuntimePasswordPolicy : IRuntimePasswordPolicy
    {
        /// <summary>
        /// These keys are read by the switch in InitializeFromSecuritySettings and written through
        /// the dictionary in UpdateSecuritySettings; a key missing from either place is read but
        /// not written back, or written but never read.
        /// </summary>
        internal const string KEY_PW_ACTIVE = "PasswordPolicy.Active";
        internal const string KEY_PW_LENGTH = "PasswordPolicy.Length";
        internal const string KEY_PW_UNIQUE = "PasswordPolicy.UniqueCharacters";
        internal const string KEY_PW_LOWER = "PasswordPolicy.RequiresLowercase";
        internal const string KEY_PW_UPPER = "PasswordPolicy.RequiresUppercase";
        internal const string KEY_PW_DIGITS = "PasswordPolicy.RequiresDigits";
        internal const string KEY_PW_SPECIAL = "PasswordPolicy.RequiresSpecial";
        internal const string KEY_PW_NO_USERNAME = "PasswordPolicy.NoUsername";
        internal const string KEY_LOCK_ACTIVE = "LoginLock.Active";
        internal const string KEY_LOCK_SCOPE = "LoginLock.Scope";
        internal const string KEY_LOCK_RETRIES = "LoginLock.MaxRetries";
        internal const string KEY_LOCK_TIMEOUT = "LoginLock.TimeoutSec";

        public bool PasswordPolicyActive { get; set; }
        /// <summary>
        /// Starts at 8; the other numbers start at 0 and the flags at false until a setting is
        /// read.
        /// </summary>
        public int PasswordLength { get; set; } = 8;
        public int PasswordUniqueCharacters { get; set; }
        public bool PasswordRequiresLowercase { get; set; }
        public bool PasswordRequiresUppercase { get; set; }
        public bool PasswordRequiresDigits { get; set; }
        public bool PasswordRequiresSpecial { get; set; }
        public bool PasswordNoUsername { get; set; }
        public bool LoginLockActive { get; set; }
        /// <summary>
        /// Stays null until a scope setting is read, and is then written back as null.
        /// </summary>
        public string LoginLockScope { get; set; }
        /// <summary>The scopes the runtime allows for the login lock.</summary>
        public IList<string> LoginLockScopes { get; private set; } = new List<string>();
        public int LoginLockMaxRetries { get; set; }
        public int LoginLockTimeoutSec { get; set; }

        /// <summary>
        /// Each setting is matched by exact key, and unknown keys are skipped. bool.Parse and
        /// int.Parse throw FormatException on values such as "1" for a flag or "" for a number,
        /// which stops the loop with the earlier properties already set.
        /// </summary>
        internal void InitializeFromSecuritySettings(IList<ISecuritySetting> settings)
        {
            foreach (var s in settings)
            {
                switch (s.Key)
                {
                    case KEY_PW_ACTIVE: PasswordPolicyActive = bool.Parse(s.Value); break;
                    case KEY_PW_LENGTH: PasswordLength = int.Parse(s.Value); break;
                    case KEY_PW_UNIQUE: PasswordUniqueCharacters = int.Parse(s.Value); break;
                    case KEY_PW_LOWER: PasswordRequiresLowercase = bool.Parse(s.Value); break;
                    case KEY_PW_UPPER: PasswordRequiresUppercase = bool.Parse(s.Value); break;
                    case KEY_PW_DIGITS: PasswordRequiresDigits = bool.Parse(s.Value); break;
                    case KEY_PW_SPECIAL: PasswordRequiresSpecial = bool.Parse(s.Value); break;
                    case KEY_PW_NO_USERNAME: PasswordNoUsername = bool.Parse(s.Value); break;
                    case KEY_LOCK_ACTIVE: LoginLockActive = bool.Parse(s.Value); break;
                    // The scope setting also replaces the list of allowed scopes with the values
                    // the runtime offers.
                    case KEY_LOCK_SCOPE: LoginLockScope = s.Value; LoginLockScopes = s.AllowedValues.ToList(); break;
                    case KEY_LOCK_RETRIES: LoginLockMaxRetries = int.Parse(s.Value); break;
                    case KEY_LOCK_TIMEOUT: LoginLockTimeoutSec = int.Parse(s.Value); break;
                }
            }
        }

        /// <summary>
        /// Only the settings passed in change, each matched by key; settings with other keys keep
        /// their values.
        /// </summary>
        public void UpdateSecuritySettings(IList<ISecuritySetting> settings)
        {
            // Holds the current values by key; they stay boxed until they are formatted below.
            var values = new Dictionary<string, object>
            {
                { KEY_PW_ACTIVE, PasswordPolicyActive }, { KEY_PW_LENGTH, PasswordLength }, { KEY_PW_UNIQUE, PasswordUniqueCharacters },
                { KEY_PW_LOWER, PasswordRequiresLowercase }, { KEY_PW_UPPER, PasswordRequiresUppercase }, { KEY_PW_DIGITS, PasswordRequiresDigits },
                { KEY_PW_SPECIAL, PasswordRequiresSpecial }, { KEY_PW_NO_USERNAME, PasswordNoUsername }, { KEY_LOCK_ACTIVE, LoginLockActive },
                { KEY_LOCK_SCOPE, LoginLockScope }, { KEY_LOCK_RETRIES, LoginLockMaxRetries }, { KEY_LOCK_TIMEOUT, LoginLockTimeoutSec },
            };
            // Flags are written as lowercase "true" and "false", whereas bool.ToString would give
            // "True". Numbers go through ToString, so 8 becomes "8", and a null scope is written
            // as null.
            foreach (var s in settings)
                if (values.TryGetValue(s.Key, out var value))
                    s.Value = value is bool b ? (b ? "true" : "false") : value?.ToString();
        }
    }
}
