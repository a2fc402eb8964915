/*
 * Smart tag for declaring a local variable: it provides the VarSmall icon and two texts, one for
 * declaring in the object itself and one for declaring in the parent object, and leaves all other
 * behaviour to AbstractDeclareVarSmartTag.
 */
using System.Drawing;
using PELTELOR.ElreVia.IECTextEditor;

namespace PELTELOR.ElreVia.AutoDeclare
{
    internal sealed class DeclareVarLocalSmartTag : AbstractDeclareVarSmartTag
    {
        public override Icon Icon => Common.GetIcon("VarSmall");

        protected override string DeclareInObjectText => Strings.DeclareVarLocalSmartTagName;

        protected override string DeclareInParentObjectText => Strings.DeclareVarLocalInParentSmartTagName;

        /// <summary>
        /// Every argument goes unchanged to the base constructor.
        /// </summary>
        internal DeclareVarLocalSmartTag(ISmartTagContext context, SmartTagPosition pos, int nOffset, int nLength, AutoDeclare ad, DeclareInfo declareInfo)
            : base(context, pos, nOffset, nLength, ad, declareInfo)
        {
        }
    }
}
