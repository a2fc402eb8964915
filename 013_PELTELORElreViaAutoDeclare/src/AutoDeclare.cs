/*
 * Holds one variable declaration request, turns it into and back from the auto-declare command's
 * string arguments, and writes it into the target object's text declaration. Both conversions use
 * the same argument order, so a request survives the round trip, except that empty optional
 * strings come back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.LanguageModelUtilities.LanguageModelTreeUtilities;
using PELTELOR.ElreVia.VarDeclObject;

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>A variable to declare and the object whose declaration takes it.</summary>
    internal class AutoDeclare
    {
        internal int ProjectHandle { get; set; }
        internal Guid ObjectGuid { get; set; }
        internal string Name { get; set; }
        internal string Type { get; set; }
        internal string InitValue { get; set; }
        internal string Comment { get; set; }
        internal string Address { get; set; }
        internal VarDeclarationFlags Flags { get; set; }
        internal VarDeclarationScope2 Scope2 { get; set; }
        /// <summary>
        /// A plain cast of Scope2 to the older scope enum.
        /// </summary>
        internal VarDeclarationScope Scope => (VarDeclarationScope)Scope2;
        internal IEnumerable<IAdditionalFBInitParameter> AdditionalFBInitParameters { get; set; }

        /// <summary>The command's batch arguments: project handle, object, scope, name, type, init value, comment, address, flags.</summary>
        internal string[] ToBatchArguments() =>
            new[] { ProjectHandle.ToString(), ObjectGuid.ToString(), Scope2.ToString(), Name, Type, InitValue ?? "", Comment ?? "", Address ?? "", Flags.ToString() };

        internal static AutoDeclare FromBatchArguments(string[] args)
        {
            // The first five arguments are required; the last four are optional and may be left
            // out from the end.
            if (args == null || args.Length < 5)
                throw new ArgumentException("Expected: <project handle> <object guid> <scope> <name> <type> [<init value> [<comment> [<address> [<flags>]]]]");
            // A missing or empty optional argument becomes null. With six arguments and args[5]
            // equal to "", InitValue is null.
            string Arg(int i) => args.Length > i && args[i].Length > 0 ? args[i] : null;
            // Malformed handles, guids or enum names make the parse calls throw instead of giving
            // defaults.
            return new AutoDeclare
            {
                ProjectHandle = int.Parse(args[0]),
                ObjectGuid = new Guid(args[1]),
                Scope2 = (VarDeclarationScope2)Enum.Parse(typeof(VarDeclarationScope2), args[2], true),
                Name = args[3],
                Type = args[4],
                InitValue = Arg(5),
                Comment = Arg(6),
                Address = Arg(7),
                Flags = Arg(8) == null ? VarDeclarationFlags.None : (VarDeclarationFlags)Enum.Parse(typeof(VarDeclarationFlags), args[8], true),
            };
        }

        /// <summary>Adds the variable to the object's declaration.</summary>
        internal void Declare()
        {
            // The object is taken for modification and is handed back through SetObject on both
            // paths: with true on success, and with false when anything fails, before the
            // exception is rethrown.
            var metaObject = APEnvironment.ObjectMgr.GetObjectToModify(ProjectHandle, ObjectGuid);
            try
            {
                // The first embedded ITextVarDeclObject takes the declaration. If there are no
                // embedded objects or none of that type, the object counts as incompatible.
                var declaration = metaObject.Object.EmbeddedObjects?.OfType<ITextVarDeclObject>().FirstOrDefault()
                    ?? throw new InvalidOperationException(Strings.IncompatibleObjectSelected);
                declaration.AddDeclaration(new VarDeclaration(this));
                APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
            }
            catch
            {
                APEnvironment.ObjectMgr.SetObject(metaObject, false, null);
                throw;
            }
        }
    }

    /// <summary>The model of the init value editor; this plug-in's smart tags declare without it.</summary>
    public class InitValueModel { }

    /// <summary>A row of the init value editor.</summary>
    public class InitValueNode { }
}
