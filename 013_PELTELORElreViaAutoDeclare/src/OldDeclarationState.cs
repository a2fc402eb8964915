/*
 * Snapshots an AutoDeclare's declaration values when constructed and keeps the live object so
 * later values can be compared with the snapshot. Null comment, address, init value and type are
 * stored as empty and the current values are mapped the same way, so null and empty count as equal
 * there. Scope, name and the other properties are reported as separate differences.
 */
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>
    /// This represents the old declaration Information.
    /// We use this to see, if we change the type of a variable.
    /// </summary>
    internal class OldDeclarationState
    {
        /// <summary>
        /// The live object, read again on every comparison, so each answer reflects its state at
        /// that moment.
        /// </summary>
        private AutoDeclare _newState;

        internal VarDeclarationScope2 Scope2 { get; }
        private string _comment;
        private string _address;
        private VarDeclarationFlags _flags;
        internal readonly string Name;
        private string _initValue;
        private string _type;

        public OldDeclarationState(AutoDeclare autoDeclare)
        {
            _newState = autoDeclare;
            _comment = autoDeclare.Comment ?? string.Empty;
            _address = autoDeclare.Address ?? string.Empty;
            _flags = autoDeclare.Flags;
            Name = autoDeclare.Name ?? string.Empty;
            _initValue = autoDeclare.InitValue ?? string.Empty;
            Scope2 = autoDeclare.Scope2;
            _type = autoDeclare.Type ?? string.Empty;
        }

        internal bool HasDifferentScope
        {
            get
            {
                return Scope2 != _newState.Scope2;
            }
        }

        /// <summary>
        /// True if any of comment, address, flags, init value or type changed; name and scope are
        /// checked separately.
        /// </summary>
        internal bool HasDifferentProperties
        {
            get
            {
                return _comment != (_newState.Comment ?? string.Empty) ||
                        _address != (_newState.Address ?? string.Empty) ||
                        _flags != _newState.Flags ||
                        _initValue != (_newState.InitValue ?? string.Empty) ||
                        _type != (_newState.Type ?? string.Empty);
            }
        }

        internal bool HasDifferentName
        {
            get
            {
                return Name != _newState.Name;
            }
        }
    }
}
