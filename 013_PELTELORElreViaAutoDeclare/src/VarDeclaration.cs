using System;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.AutoDeclare
{
    internal class VarDeclaration : IVarDeclaration4
    {
        private readonly AutoDeclare _autoDeclare;

        public VarDeclaration(AutoDeclare autoDeclare)
        {
            // A null AutoDeclare is rejected here, so the forwarding properties can read it
            // without checks.
            if (autoDeclare == null)
            {
                throw new ArgumentNullException(nameof(autoDeclare));
            }
            _autoDeclare = autoDeclare;
        }

        public string Comment => _autoDeclare.Comment;

        public string Address => _autoDeclare.Address;

        public VarDeclarationFlags Flags => _autoDeclare.Flags;

        public string Name => _autoDeclare.Name;

        public string InitValue => _autoDeclare.InitValue;

        public VarDeclarationScope Scope => _autoDeclare.Scope;

        public string Type
        {
            get
            {
                // Without parameters, or with a null parameter list, the plain type is returned.
                if (_autoDeclare.AdditionalFBInitParameters != null && _autoDeclare.AdditionalFBInitParameters.Any())
                {
                    StringBuilder modifiedTypeBuilder = new StringBuilder();
                    modifiedTypeBuilder.Append(_autoDeclare.Type).Append("(");
                    // bFirst is false only before the first parameter, so ", " goes only between
                    // entries. Example: type T with parameters a = 1 and b = 2 yields "T(a := 1, b
                    // := 2)".
                    bool bFirst = false;
                    foreach (var fBInitParameter in _autoDeclare.AdditionalFBInitParameters)
                    {
                        if (bFirst)
                        {
                            modifiedTypeBuilder.Append(", ");
                        }
                        modifiedTypeBuilder.Append(fBInitParameter.Name + " := " + fBInitParameter.Initial);
                        bFirst = true;
                    }
                    modifiedTypeBuilder.Append(")");
                    return modifiedTypeBuilder.ToString();
                }
                return _autoDeclare.Type;
            }
        }

        public VarDeclarationScope2 Scope2 => _autoDeclare.Scope2;

        public bool Implicit => false;
        public bool InstancePath => false;
        public string[] Pragmas => Array.Empty<string>();
    }
}
