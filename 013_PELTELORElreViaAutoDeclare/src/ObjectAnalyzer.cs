/*
 * Decides which auto-declare options fit a POU and where the variable would be declared.
 * DeterminePossibleSmartTags reads the object's signature from the application's precompile set
 * and yields at most two DeclareInfo values, local first, then instance. Each check starts with
 * the object itself as target and may move the target up the object tree, adding
 * DeclareInParentObject and taking the ancestor's name. It then rereads the final target's
 * signature and drops the option when that target's POU type rules it out.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.AutoDeclare
{
    internal sealed class ObjectAnalyzer
    {
        private static ObjectAnalyzer s_Instance;

        /// <summary>
        /// The single instance is created on first access.
        /// </summary>
        internal static ObjectAnalyzer Instance => s_Instance ?? (s_Instance = new ObjectAnalyzer());

        private ObjectAnalyzer()
        {
        }

        /// <summary>
        /// An iterator whose body runs only when enumerated; the GetCompiledPOU result is not used,
        /// the call is made only for its effect before the signature is read.
        /// </summary>
        internal IEnumerable<DeclareInfo> DeterminePossibleSmartTags(int iProjectHandle, Guid gdApp, Guid gdObject)
        {
            ILMPreCompileSet appPrecomSet = APEnvironment.LMServiceProvider.PreCompileService.GetPreCompileSet(gdApp);
            appPrecomSet.GetCompiledPOU(gdObject);
            ISignature sign = appPrecomSet.GetSignature(gdObject);
            var declareInfo = CheckLocalVarPossible(appPrecomSet, iProjectHandle, gdObject, sign);
            if (declareInfo != null)
            {
                yield return declareInfo;
            }

            declareInfo = CheckInstanceVarPossible(appPrecomSet, iProjectHandle, gdObject, sign);
            if (declareInfo != null)
            {
                yield return declareInfo;
            }
        }

        /// <summary>
        /// Adds DeclareInParentObject to the existing flags and retargets one level up: for an
        /// object whose parent is P, the guid and name become P's.
        /// </summary>
        private void ForceDeclarationInParentObject(int iProjectHandle, Guid gdObject, ref EDeclareInfo eDeclareInfo, ref Guid gdObjectToDeclare, ref string stName)
        {
            eDeclareInfo = eDeclareInfo | EDeclareInfo.DeclareInParentObject;
            var metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(iProjectHandle, gdObject);
            metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(iProjectHandle, metaObjectStub.ParentObjectGuid);
            gdObjectToDeclare = metaObjectStub.ObjectGuid;
            stName = metaObjectStub.Name;
        }

        /// <summary>
        /// Transitions (by attribute) and actions are redirected to their parent; otherwise nothing
        /// changes and the result is false.
        /// </summary>
        private bool HandleTransitionOrAction(int iProjectHandle, Guid gdObject, ISignature sign, ref EDeclareInfo eDeclareInfo, ref Guid gdObjectToDeclare, ref string stName)
        {
            if (sign.HasAttribute(CompileAttributes.ATTRIBUTE_TRANSITION) || Operator.Action == sign.POUType)
            {
                ForceDeclarationInParentObject(iProjectHandle, gdObject, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like ForceDeclarationInParentObject, but it climbs two levels, so the target and name
        /// become those of the object's grandparent.
        /// </summary>
        private bool HandleProperty(int iProjectHandle, Guid gdObject, ISignature sign, ref EDeclareInfo eDeclareInfo, ref Guid gdObjectToDeclare, ref string stName)
        {
            if (sign.HasAttribute(CompileAttributes.ATTRIBUTE_PROPERTY))
            {
                eDeclareInfo = eDeclareInfo | EDeclareInfo.DeclareInParentObject;
                var metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(iProjectHandle, gdObject);
                metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(iProjectHandle, metaObjectStub.ParentObjectGuid);
                metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(iProjectHandle, metaObjectStub.ParentObjectGuid);
                gdObjectToDeclare = metaObjectStub.ObjectGuid;
                stName = metaObjectStub.Name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Non-ISignature6 signatures return false unchanged. Otherwise every interface of the
        /// parent, found by PrecompileParentId, is searched for a method with the same name, using
        /// a case-sensitive match. The first hit ends both loops and redirects to the parent.
        /// </summary>
        private bool HandleInterfaceMethod(int iProjectHandle, Guid gdObject, ISignature sign, ref EDeclareInfo eDeclareInfo, ref Guid gdObjectToDeclare, ref string stName)
        {
            bool flag = false;
            if (sign is ISignature6 signature)
            {
                ISignature parentSignature = APEnvironment.LMServiceProvider.PreCompileService.GetSignatureForPrecompileID(signature.PrecompileParentId);
                foreach (ISignature2 interfaceSignature in APEnvironment.LMServiceProvider.PreCompileService.GetAllInterfaces(parentSignature as ISignature2))
                {
                    foreach (ISignature2 methodsSignature in APEnvironment.LMServiceProvider.PreCompileService.GetAllMethods(interfaceSignature))
                    {
                        flag = ((ISignature)methodsSignature).Name.Equals(sign.Name);
                        if (flag)
                        {
                            break;
                        }
                    }

                    if (flag)
                    {
                        break;
                    }
                }

                if (flag)
                {
                    ForceDeclarationInParentObject(iProjectHandle, gdObject, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
                }
            }
            return flag;
        }

        /// <summary>
        /// Walks the parent's base chain one level at a time until a method with the same name is
        /// found or no base remains; a hit redirects to the parent.
        /// </summary>
        private bool HandleMethodOfBaseFunctionblock(int iProjectHandle, Guid gdObject, ISignature sign, ref EDeclareInfo eDeclareInfo, ref Guid gdObjectToDeclare, ref string stName)
        {
            bool flag = false;
            if (sign is ISignature6 signature)
            {
                ISignature2 parentSignature = APEnvironment.LMServiceProvider.PreCompileService.GetSignatureForPrecompileID(signature.PrecompileParentId);
                var baseSignature = APEnvironment.LMServiceProvider.PreCompileService.GetBaseSignature(parentSignature);
                while (baseSignature != null && !flag)
                {
                    foreach (ISignature2 methodSignature in APEnvironment.LMServiceProvider.PreCompileService.GetAllMethods(baseSignature))
                    {
                        flag = ((ISignature)methodSignature).Name.Equals(sign.Name);
                        if (flag)
                        {
                            break;
                        }
                    }
                    if (!flag)
                    {
                        baseSignature = APEnvironment.LMServiceProvider.PreCompileService.GetBaseSignature(baseSignature);
                    }
                }

                if (flag)
                {
                    ForceDeclarationInParentObject(iProjectHandle, gdObject, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
                }
            }
            return flag;
        }

        /// <summary>
        /// A transition never gets a local-variable option.
        /// </summary>
        private DeclareInfo CheckLocalVarPossible(ILMPreCompileSet appPrecomSet, int iProjectHandle, Guid gdObject, ISignature sign)
        {
            if (Operator.Transition == sign.POUType)
            {
                return null;
            }
            var eDeclareInfo = EDeclareInfo.VarLocal;
            var gdObjectToDeclare = gdObject;
            var stName = sign.OrgName;
            bool flag = HandleTransitionOrAction(iProjectHandle, gdObject, sign, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
            // The signature is reread for the final target; without a redirect it is the same
            // object again.
            sign = appPrecomSet.GetSignature(gdObjectToDeclare);
            // After a redirect, a parent that is itself a transition also rules out the local
            // option.
            if (flag && Operator.Transition == sign.POUType)
            {
                return null;
            }
            // Carries the flags, target guid, target name and the target's POU type.
            return new DeclareInfo(eDeclareInfo, gdObjectToDeclare, stName, sign.POUType);
        }

        private DeclareInfo CheckInstanceVarPossible(ILMPreCompileSet appPrecomSet, int iProjectHandle, Guid gdObject, ISignature sign)
        {
            // Function blocks and interfaces get no instance-variable option.
            if (sign.POUType == Operator.FunctionBlock || Operator.Interface == sign.POUType)
            {
                return null;
            }
            var eDeclareInfo = EDeclareInfo.InstanceVar;
            var gdObjectToDeclare = gdObject;
            var stName = sign.OrgName;
            // The property check runs only when the transition/action check did not redirect,
            // because of short-circuit evaluation.
            bool flag = HandleTransitionOrAction(iProjectHandle, gdObject, sign, ref eDeclareInfo, ref gdObjectToDeclare, ref stName) || HandleProperty(iProjectHandle, gdObject, sign, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
            // Any other method is moved to its parent.
            if (!flag && Operator.Method == sign.POUType)
            {
                ForceDeclarationInParentObject(iProjectHandle, gdObject, ref eDeclareInfo, ref gdObjectToDeclare, ref stName);
            }

            sign = appPrecomSet.GetSignature(gdObjectToDeclare);
            // A target that ends up as a function block is dropped. Example: a method is
            // redirected to its parent; if that parent is a function block, the result is null.
            if (sign.POUType == Operator.FunctionBlock)
            {
                return null;
            }

            return new DeclareInfo(eDeclareInfo, gdObjectToDeclare, stName, sign.POUType);
        }
    }
}
