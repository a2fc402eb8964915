/*
 * Keeps, per persistent-variables object GUID, an ordered list of stored variable descriptions and
 * keeps it in step with the object's current declaration. The singleton subscribes to
 * object-manager, language-model and engine events. On a primary-project switch it loads the table
 * from the project's "PersistentVarLists" auxiliary entry, and on save it writes the table back.
 * Before compile, UpdatePersistentVarlist matches saved entries to declared variables by name,
 * type CRC and size, turns unmatched saved entries into "Dummy__" placeholders, appends new
 * variables, and can prompt about type changes. After location, OnAfterLocation fills in compiled
 * sizes and the gaps between variables.
 */
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PELTELOR.ElreVia.GVLObject
{
    /// <summary>
    /// One instance is created by the static constructor, and its constructor hooks the environment
    /// events, so the table follows whichever project is primary from the first use of the type
    /// onward.
    /// </summary>
    public class PersistentVariableManager
    {
        /// <summary>
        /// Set once in the static constructor; Singleton returns it.
        /// </summary>
        private static PersistentVariableManager s_singleton;
        /// <summary>
        /// ReadAuxiliaryEntry replaces this table wholesale with the loaded one. Its
        /// PersistentVariables map is null while no primary project is open, so readers check it
        /// before use.
        /// </summary>
        private PELTELOR.ElreVia.GVLObject.PersistentVariableTable _persvartable;

        /// <summary>
        /// An IMessage tied to one object, used for compile messages; position fields come from an
        /// optional source position.
        /// </summary>
        internal class MMessage : IMessage
        {
            private readonly string _stMessage;
            private readonly Severity _severity;
            private readonly ISourcePosition _pos;

            /// <summary>
            /// Takes the variable's source position, or no position when the variable is null.
            /// </summary>
            internal MMessage(IMetaObject mopers, string stMessage, IVariable var, Severity sev)
                : this(mopers, stMessage, var != null ? var.SourcePosition : null, sev)
            { }

            /// <summary>
            /// Fills the project handle and object GUID from the meta object.
            /// </summary>
            internal MMessage(IMetaObject mopers, string stMessage, ISourcePosition position, Severity sev)
                : this(mopers.ProjectHandle, mopers.ObjectGuid, stMessage, position, sev)
            { }

            /// <summary>
            /// Used directly when the message targets an object in another project; the handle may
            /// then be -1 when no project matched.
            /// </summary>
            internal MMessage(int projectHandle, Guid objectGuid, string stMessage, ISourcePosition position, Severity sev)
            {
                ProjectHandle = projectHandle;
                ObjectGuid = objectGuid;
                _stMessage = stMessage;
                _pos = position;
                _severity = sev;
            }

            public int ProjectHandle { get; }

            public Guid ObjectGuid { get; }

            /// <summary>
            /// Without a source position, Position, PositionOffset and Length all read as 0.
            /// </summary>
            public long Position => _pos == null ? 0 : _pos.Position;

            public short PositionOffset => _pos == null ? (short)0 : _pos.PositionOffset;

            public short Length => _pos == null ? (short)0 : _pos.Length;

            public string Text => _stMessage;

            public Severity Severity => _severity;
        }

        /// <summary>
        /// Runs on first access to the type, so event subscriptions begin then.
        /// </summary>
        static PersistentVariableManager()
        {
            s_singleton = new PersistentVariableManager();
        }

        /// <summary>
        /// Handle of the project whose structure Changed event is subscribed; -1 means none.
        /// OnProjectClosing unsubscribes only when the closing handle equals this.
        /// </summary>
        private int _savedHandle = -1;

        /// <summary>
        /// The table must exist before AttachToEngine, because that call may run
        /// OnPrimaryProjectSwitched at once, and that method reads PersistentVariables.
        /// </summary>
        internal PersistentVariableManager()
        {
            _persvartable = new PersistentVariableTable();

            AttachToObjectMgr();
            AttachToLMM();
            AttachToEngine();
        }

        internal static PersistentVariableManager Singleton
        {
            get { return s_singleton; }
        }

        /// <summary>
        /// Maps an object GUID to its ordered variable list; null when no primary project is open.
        /// </summary>
        public LDictionary<Guid, LList<PersVariable>> PersistentVariables
        {
            get { return _persvartable.PersistentVariables; }
        }

        /// <summary>
        /// Never returns null. For an unknown GUID or a null map it returns a fresh empty list that
        /// is not stored, so callers must write a changed list back into the map, as
        /// UpdatePersistentVarlist does.
        /// </summary>
        internal LList<PersVariable> GetPersistentVariablesByGuid(Guid guid)
        {
            if (PersistentVariables == null)
                return new LList<PersVariable>();

            if (PersistentVariables.ContainsKey(guid))
                return PersistentVariables[guid];

            return new LList<PersVariable>();
        }

        private void AttachToObjectMgr()
        {
            // The manager's own event-argument types carry only the project handle of the incoming
            // event.
            APEnvironment.ObjectMgr.ProjectSaving += (s, e) => OnProjectSaving(s, new ProjectSavingEventArgs(e.ProjectHandle));
            APEnvironment.ObjectMgr.ProjectClosing += (s, e) => OnProjectClosing(s, new ProjectClosingEventArgs(e.ProjectHandle));
        }

        private void AttachToLMM()
        {
            // BeforeCompile reconciles the lists, AfterLocation fills in compiled sizes and gaps,
            // and BeforeClearAll offers to clean changed lists.
            APEnvironment.LanguageModelMgr.BeforeCompile += OnBeforeCompile;
            APEnvironment.LanguageModelMgr.AfterLocation += OnAfterLocation;
            APEnvironment.LanguageModelMgr.BeforeClearAll += OnClearAll;
        }

        private void AttachToEngine()
        {
          APEnvironment.Engine.Projects.PrimaryProjectSwitched += OnPrimaryProjectSwitched;
          // When a project is already primary at construction, the handler runs now with a null
          // old project, so the table is loaded just as on a real switch.
          if (APEnvironment.Engine.Projects.PrimaryProject != null)
            OnPrimaryProjectSwitched(null, APEnvironment.Engine.Projects.PrimaryProject); 
        }

        /// <summary>
        /// Empties the current map, then either drops the map (no project) or subscribes to
        /// structure changes and loads the new project's table. All exceptions are swallowed, so a
        /// failed load leaves the table as far as it got.
        /// </summary>
        private void OnPrimaryProjectSwitched(IProject oldProject, IProject newProject)
        {
            try
            {
                // This clear matters when the new project has no auxiliary entry, because the old
                // table object is then kept rather than replaced.
                if (PersistentVariables != null)
                    PersistentVariables.Clear();

                if (newProject == null)
                {
                    _persvartable.PersistentVariables = null;
                }
                else
                {
                    // The matching unsubscribe is done in OnProjectClosing, keyed by _savedHandle.
                    APEnvironment.ObjectMgr.GetProjectStructure(newProject.Handle).Changed += ProjectStructure_Changed;

                    _savedHandle = newProject.Handle;
                    ReadAuxiliaryEntry(newProject);
                    // A loaded table may carry a null map; making it non-null lets later code
                    // index it directly.
                    if (_persvartable.PersistentVariables == null)
                    {
                        _persvartable.PersistentVariables = new LDictionary<Guid, LList<PersVariable>>();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes map entries whose object no longer exists in the primary project.
        /// </summary>
        private void ProjectStructure_Changed(object sender, PSChangedEventArgs e)
        {
            try
            {
                if (PersistentVariables != null)
                {
                    int handle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                    LList<Guid> remove = new LList<Guid>();
                    // Keys to drop are collected first and removed in a second loop, so the key
                    // enumeration is not modified while it runs.
                    foreach (Guid guid in PersistentVariables.Keys)
                    {
                        if (!APEnvironment.ObjectMgr.ExistsObject(handle, guid))
                            remove.Add(guid);
                    }
                    foreach (Guid guid in remove)
                    {
                        PersistentVariables.Remove(guid);
                    }
                }
            }
            catch { }
        }

        private void OnProjectClosing(object sender, ProjectClosingEventArgs e)
        {
            try
            {
                // Only the project recorded at subscription time is unsubscribed.
                if (e.ProjectHandle == _savedHandle)
                {
                    APEnvironment.ObjectMgr.GetProjectStructure(e.ProjectHandle).Changed -= ProjectStructure_Changed;
                    _savedHandle = -1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the table only when a map exists; exceptions are swallowed so saving goes on.
        /// </summary>
        private void OnProjectSaving(object sender, ProjectSavingEventArgs e)
        {
            try
            {
                if (PersistentVariables != null)
                    WriteAuxiliaryEntry();
            }
            catch { }
        }

        /// <summary>
        /// The caller must rewind the stream first, as ReadAuxiliaryEntry does before calling this.
        /// </summary>
        internal static IArchiveReader CreateArchiveReader(Stream stream)
        {
            var ar = APEnvironment.CreateNewBinaryArchiveReader();
            ar.Initialize(stream);
            return ar;
        }

        internal static IArchiveWriter CreateArchiveWriter(Stream stream)
        {
            var ar = APEnvironment.CreateNewBinaryArchiveWriter();
            ar.Initialize(stream, Encoding.Default);
            return ar;
        }

        /// <summary>
        /// Serializes the whole table, map included, into memory and stores it under
        /// "PersistentVarLists" of the primary project.
        /// </summary>
        internal void WriteAuxiliaryEntry()
        {
            ChunkedMemoryStream chunkedMemStrPersLists = null;

            chunkedMemStrPersLists = new ChunkedMemoryStream();
            PersistentVariableManager.CreateArchiveWriter(chunkedMemStrPersLists).Save(_persvartable);
            chunkedMemStrPersLists.Flush();
            // Rewinding is needed so the object manager reads the entry from its first byte.
            chunkedMemStrPersLists.Position = 0;
            APEnvironment.ObjectMgr.PutAuxiliaryFileEntry(APEnvironment.Engine.Projects.PrimaryProject.Handle, "PersistentVarLists", chunkedMemStrPersLists);
        }

        /// <summary>
        /// Replaces the table with the one stored for the given project and then stores the same
        /// bytes back under the same key. Any failure is swallowed; the final check still
        /// guarantees a non-null table.
        /// </summary>
        internal void ReadAuxiliaryEntry(IProject project)
        {
            try
            {
                // Requires an open primary project and an existing entry for the given project;
                // otherwise the current table is kept.
                if (APEnvironment.Engine.Projects.PrimaryProject != null && APEnvironment.ObjectMgr.ExistsAuxiliaryFileEntry(project.Handle, "PersistentVarLists"))
                {
                    ChunkedMemoryStream chunkedMemStrPersLists = null;
                    IArchiveReader r = null;

                    chunkedMemStrPersLists = new ChunkedMemoryStream();
                    APEnvironment.ObjectMgr.GetAuxiliaryFileEntry(project.Handle, "PersistentVarLists", chunkedMemStrPersLists);
                    chunkedMemStrPersLists.Position = 0;
                    r = PersistentVariableManager.CreateArchiveReader(chunkedMemStrPersLists);
                    // If the archive holds something other than a PersistentVariableTable, the
                    // as-cast yields null and the check below creates an empty table.
                    _persvartable = r.Load() as PersistentVariableTable;
                    chunkedMemStrPersLists.Flush();
                    chunkedMemStrPersLists.Position = 0;
                    APEnvironment.ObjectMgr.PutAuxiliaryFileEntry(project.Handle, "PersistentVarLists", chunkedMemStrPersLists);
                }
            }
            catch (Exception)
            {
            }

            // Runs after every path, including failures, so _persvartable is never left null.
            if (_persvartable == null)
                _persvartable = new PersistentVariableTable();
        }

        /// <summary>
        /// Looks up a localized string. Without arguments the text is returned unformatted, so
        /// braces in it are not read as format items.
        /// </summary>
        internal static string I18N(string st, params object[] args)
        {
            if (args == null || args.Length == 0)
                return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), st);
            return string.Format(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), st), args);
        }

        /// <summary>
        /// Rebuilds the stored list for moPers from the current declaration. On the first run it is
        /// built in declaration order. After that, saved entries keep their order, unmatched saved
        /// entries become placeholders, and new variables go to the end. bBreakCompile is set only
        /// when the user declines reported type changes. bListChanged is set when the rebuilt list
        /// differs from the stored one, which is then replaced.
        /// </summary>
        internal void UpdatePersistentVarlist(VarPersistentObject vpo
                                             , IMetaObject moPers
                                             , IPreCompileContext4 precom
                                             , out bool bListChanged
                                             , out bool bBreakCompile
                                             , bool bCheckTypeChanges
                                             , LList<MMessage> messages)
        {
            // Pairs each changed variable with its message, so each can be reported at its own
            // position if the user declines.
            LList<Tuple<IVariable, string>> changedTypeVariables = new LList<Tuple<IVariable, string>>();

            bBreakCompile = false;
            bListChanged = false;

            bool needsKeepOrderAttribute = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0) && !APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0) || APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);
            bool needsNewInconsistencyChecks = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 20) && !APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0) || APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0);
            bool needsReorder = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 70) && !APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0) || APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 0);
            bool supportsUnsupportedTypeMessages = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 0);
            // Any exception jumps to the empty catch, leaving both outputs false and the map entry
            // unreplaced.
            try
            {
                if (PersistentVariables == null)
                {
                    _persvartable.PersistentVariables = new LDictionary<Guid, LList<PersVariable>>();
                }

                string currentDeclaration = vpo.GetDeclarationSnippet();
                // Parses the declaration text under the object's name to get the declared
                // variables.
                ISignature2 signatureActual = VarPersistentObject.ParseSignature(moPers.Name, currentDeclaration);

                LList<PersVariable> llistVarsOrderInternallyTmp = new LList<PersVariable>();
                LList<PersVariable> llistVarsOrderBeforeCheck = new LList<PersVariable>();
                // The stored list, or a fresh empty one. The Tmp copy holds the same PersVariable
                // references, so field updates made in the matching loop also show in the stored
                // list.
                LList<PersVariable> llistVarsOrderInternally = GetPersistentVariablesByGuid(moPers.ObjectGuid);

                llistVarsOrderInternallyTmp.Clear();
                llistVarsOrderInternallyTmp.AddRange(llistVarsOrderInternally.ToArray());

                // Parallel lists with one entry per declared variable; each signatures entry is
                // the same declaration signature, paired with its variable for size calculation.
                List<IVariable> actualVars = new List<IVariable>();
                List<ISignature> signatures = new List<ISignature>();
                foreach (IVariable varActual in signatureActual.All)
                {
                    if (supportsUnsupportedTypeMessages)
                    {
                        // The attribute value is the variable's index in declaration order: "0"
                        // for the first, "1" for the second.
                        if (varActual is IVariable2 && needsKeepOrderAttribute)
                        {
                            ((IVariable2)varActual).AddAttribute("order_in_persistent_editor", actualVars.Count.ToString());
                        }
                    }
                    signatures.Add(signatureActual);
                    actualVars.Add(varActual);
                }

                List<int> sizes = null;
                // Fills sizes with one value per variable, index-aligned with actualVars. A size
                // of -1 is treated specially in the matching below.
                precom.CalculateVariableSizes(signatures, actualVars, ref sizes);

                // Cache passed to every BuildCRC call of this update.
                LDictionary<string, uint> chpersTypeCRCToTag = new LDictionary<string, uint>();
                // First-time case: nothing stored but variables declared, so the list is built
                // straight from the declaration. When both are empty, the else branch runs over
                // empty lists.
                if (llistVarsOrderInternallyTmp.Count == 0 && (actualVars.Count != 0))
                {
                    llistVarsOrderInternallyTmp.Clear();
                    for (int i = 0; i < signatures.Count; ++i)
                    {
                        ISignature signature = signatures[i];
                        IVariable actualVar = actualVars[i];
                        int typeSize = sizes[i];

                        uint typeCRC = 0;
                        typeSize = sizes[i];

                        UnsupportedTypeMessage unsupportedTypeMessage = null;
                        // When BuildCRC reports failure, the CRC is forced to 0.
                        if (!CRCCalculation.BuildCRC(actualVar, actualVar.Type, precom, out typeCRC, ref unsupportedTypeMessage, chpersTypeCRCToTag))
                            typeCRC = 0;

                        if (unsupportedTypeMessage != null)
                            AddUnsupportedTypeMessage(moPers, unsupportedTypeMessage, actualVar, messages);

                        PersVariable pVarTypeSafe;
                        CopyVar(actualVar, out pVarTypeSafe);

                        pVarTypeSafe.TypeSize = typeSize;
                        pVarTypeSafe.TypeCRC = typeCRC;

                        llistVarsOrderInternallyTmp.Add(pVarTypeSafe);
                    }
                }
                else
                {
                    // The previous list moves to BeforeCheck and Tmp is rebuilt: matched saved
                    // entries and placeholders in saved order, then new variables. For example,
                    // saved [a, b] and declared [b, c] give [Dummy__a, b, c].
                    llistVarsOrderBeforeCheck.Clear();
                    llistVarsOrderBeforeCheck.AddRange(llistVarsOrderInternallyTmp.ToArray());
                    llistVarsOrderInternallyTmp.Clear();

                    // One CRC per declared variable, index-aligned with actualVars. Here the
                    // BuildCRC result is not checked, and the CRC is kept as produced.
                    List<uint> typeCRCLookup = new List<uint>();
                    for (int i = 0; i < actualVars.Count; ++i)
                    {
                        IVariable varActual = actualVars[i];

                        uint typeCRC;
                        UnsupportedTypeMessage unsupportedTypeMessage = null;
                        CRCCalculation.BuildCRC(varActual, varActual.Type, precom, out typeCRC, ref unsupportedTypeMessage, chpersTypeCRCToTag);
                        typeCRCLookup.Add(typeCRC);

                        if (unsupportedTypeMessage != null && supportsUnsupportedTypeMessages)
                            AddUnsupportedTypeMessage(moPers, unsupportedTypeMessage, varActual, messages);
                    }

                    // Working copies. A matched variable is removed from all three at the same
                    // index, so they stay aligned and each declared variable matches at most one
                    // saved entry.
                    List<int> varSizesTmp = new List<int>();
                    List<IVariable> varActualTmp = new List<IVariable>();
                    List<uint> varTypeCRCTmp = new List<uint>();

                    varSizesTmp.AddRange(sizes);
                    varActualTmp.AddRange(actualVars);
                    varTypeCRCTmp.AddRange(typeCRCLookup);

                    List<string> changedTypes = new List<string>();
                    List<string> dummiedTypes = new List<string>();

                    foreach (PersVariable savedVar in llistVarsOrderBeforeCheck)
                    {
                        bool bfound = false;
                        for (int i = 0; i < varActualTmp.Count; ++i)
                        {
                            IVariable varActual = varActualTmp[i];
                            uint typeCRC = varTypeCRCTmp[i];
                            
                            // A saved entry with size -1 but the same name and CRC takes the new
                            // size, so the checks below see matching sizes.
                            if ((savedVar.Name == varActual.OrgName)
                                && (savedVar.TypeCRC == typeCRC)
                                && (savedVar.TypeSize == -1)
                                && (varSizesTmp[i] != -1))
                                savedVar.TypeSize = varSizesTmp[i]; // type size correction for structs, no typechange explanation

                            // Same name and CRC: the type text and comment are refreshed even if
                            // the spelling of the type changed.
                            if ((savedVar.Name == varActual.OrgName) && (savedVar.TypeCRC == typeCRC))
                            {
                                if (savedVar.Type != varActual.Type.ToString())
                                {
                                    savedVar.Type = varActual.Type.ToString();
                                }
                                savedVar.Comment = varActual.Comment;

                            }

                            // A saved entry with size -1 and the Dummy__ prefix adds its type to
                            // dummiedTypes; any entry there later resets the whole list.
                            if (savedVar.TypeSize == -1)
                            {
                                if (savedVar.Name.StartsWith("Dummy__"))
                                {
                                    string stType = string.Format("{0}", savedVar.Type);
                                    dummiedTypes.Add(stType);
                                }
                            }

                            // Same name but a different size or CRC is a type change. An entry
                            // that is already of size -1 counts as dummied; otherwise a message is
                            // built.
                            if (savedVar.Name == varActual.OrgName)
                            {
                                if ((savedVar.TypeSize != varSizesTmp[i]) || (savedVar.TypeCRC != typeCRC))
                                {
                                    if (savedVar.TypeSize == -1)
                                    {
                                        // dummie already exists 
                                        string stType = string.Format("{0}", savedVar.Type);
                                        dummiedTypes.Add(stType);
                                    }
                                    else
                                    {
                                        string stType = string.Empty;
                                        // Equal type text with a different size or CRC (a type
                                        // whose layout changed) uses the two-argument template; a
                                        // different type text uses the template naming both types.
                                        if (savedVar.Type == varActual.Type.ToString())
                                        {
                                            stType = string.Format(I18N("VarPersTypeChangedListTemplate2", varActual.OrgName, savedVar.Type));
                                        }
                                        else
                                        {
                                            stType = string.Format(I18N("VarPersTypeChangedListTemplate", varActual.OrgName, savedVar.Type, varActual.Type));
                                        }

                                        changedTypes.Add(stType);
                                        changedTypeVariables.Add(new Tuple<IVariable, string>(varActual, stType));
                                    }
                                }
                            }

                            // A full match on name, size and CRC copies the current initial value,
                            // attributes, attribute values and address into the saved entry, keeps
                            // it in its saved position, and removes the variable from the working
                            // lists.
                            if ((savedVar.Name == varActual.OrgName)
                                && (savedVar.TypeSize == varSizesTmp[i])
                                && (savedVar.TypeCRC == typeCRC))
                            {
                                // first found after dummy tests 
                                bfound = true;

                                if (varActual.Initial != null)
                                    savedVar.Initial = varActual.Initial.ToString();
                                else
                                    savedVar.Initial = string.Empty;

                                savedVar.Attributes = varActual.Attributes;

                                // Attribute values are collected in attribute order, so
                                // AttributesValue[j] belongs to Attributes[j].
                                if (varActual.Attributes.Length != 0)
                                {
                                    savedVar.AttributesValue.Clear();
                                    foreach (string st in varActual.Attributes)
                                        savedVar.AttributesValue.Add(varActual.GetAttributeValue(st));
                                }
                                else
                                {
                                    savedVar.AttributesValue.Clear();
                                }

                                if (varActual.Address != null)
                                    savedVar.Address = varActual.Address.ToString();
                                else
                                    savedVar.Address = string.Empty;

                                // A matched entry whose name carries the Dummy__ prefix is not
                                // added to the rebuilt list.
                                if (savedVar.Name.StartsWith("Dummy__"))
                                {
                                    System.Diagnostics.Debug.Assert(true == false);
                                }
                                else
                                {
                                    llistVarsOrderInternallyTmp.Add(savedVar);
                                }

                                varActualTmp.RemoveAt(i);
                                varSizesTmp.RemoveAt(i);
                                varTypeCRCTmp.RemoveAt(i);
                                break;
                            }
                        }

                        // No declared variable matched this saved entry, so it is kept as a
                        // placeholder that retains its stored size and CRC. A name that already
                        // has the Dummy__ prefix is reused as is.
                        if (!bfound)
                        {
                            // iteration over openend list (saved persvars) not conforming to the written persvars
                            string nameSavedVar = string.Empty;
                            PersVariable pVarTypeSafe = new PersVariable();

                            if (savedVar.Name.StartsWith("Dummy__"))
                            {
                                nameSavedVar = savedVar.Name;
                            }
                            else
                            {
                                nameSavedVar = string.Concat("Dummy__", savedVar.Name);
                                // Repeats full passes until the name is unique in Tmp. New scheme:
                                // if "Dummy__a" exists it becomes "Dummy__a__0", then
                                // "Dummy__a__1". Old scheme: the suffix is added to the clashing
                                // name, giving "Dummy__a_0", then "Dummy__a_0_1".
                                int i = 0;
                                bool bfound2;
                                do
                                {
                                    bfound2 = false;
                                    foreach (PersVariable savedVar2 in llistVarsOrderInternallyTmp)
                                        if (savedVar2.Name == nameSavedVar)
                                        {
                                            if (needsNewInconsistencyChecks)
                                                nameSavedVar = string.Concat("Dummy__", savedVar.Name,"__", i.ToString());
                                            else
                                                nameSavedVar = string.Concat(savedVar2.Name, "_", i.ToString());
                                            ++i;
                                            bfound2 = true;
                                        }
                                } while (bfound2);
                            }

                            // CopyVar2 keeps size, CRC, compiled size and gap. When
                            // unsupported-type messages are supported, a placeholder of size 0 is
                            // left out.
                            CopyVar2(savedVar, nameSavedVar, out pVarTypeSafe);
                            if (!supportsUnsupportedTypeMessages || pVarTypeSafe.TypeSize != 0)
                                llistVarsOrderInternallyTmp.Add(pVarTypeSafe);

                        }
                    }

                    // Whatever is left in the working lists matched no saved entry; these
                    // variables are appended at the end with their size and CRC.
                    for (int i = 0; i < varActualTmp.Count; ++i)
                    {
                        // if something remains some where new
                        IVariable varActual = varActualTmp[i];
                        int typeSize = varSizesTmp[i];

                        PersVariable pVarTypeSafe = new PersVariable();
                        CopyVar(varActual, out pVarTypeSafe);
                        llistVarsOrderInternallyTmp.Add(pVarTypeSafe);

                        pVarTypeSafe.TypeSize = typeSize;
                        pVarTypeSafe.TypeCRC = varTypeCRCTmp[i];
                    }

                    // Walking backward keeps the indexes of unvisited items valid while entries
                    // with DummyVar set are removed.
                    for (int i = llistVarsOrderInternallyTmp.Count - 1; i >= 0; i--)
                    {
                        if (llistVarsOrderInternallyTmp[i].DummyVar)
                        {
                            llistVarsOrderInternallyTmp.RemoveAt(i);
                        }
                    }

                    // Any dummied type aborts the merge. The user is informed, the object's list
                    // and MyPersistents are cleared and stored, and the method returns before the
                    // map is updated.
                    if (dummiedTypes.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine(I18N("VarPersTypeChangedListHeaderFatal"));
                        int i = 0;

                        // The loop appends up to 31 lines (i runs 0 through 30, with the break
                        // after the append), and "..." follows when there are more than 30. For
                        // example, 40 entries give 31 lines plus "...".
                        foreach (string st in dummiedTypes)
                        {
                            sb.AppendLine(st);
                            if (i == 30) break;
                            ++i;
                        }

                        if (dummiedTypes.Count > 30)
                            sb.AppendLine("...");

                        APEnvironment.MessageService.Information(sb.ToString(), "VarPersTypeChangedListHeaderFatal");
                        // A modifiable copy is changed and then stored through SetObject.
                        IMetaObject moIntVars = APEnvironment.ObjectMgr.GetObjectToModify(moPers.ProjectHandle, moPers.ObjectGuid);
                        IPersistentGVLObject2 pgoVarPers = moIntVars.Object as IPersistentGVLObject2;
                        pgoVarPers.CleanList();
                        if (pgoVarPers is VarPersistentObject)
                        {
                            var regvarpers = (pgoVarPers as VarPersistentObject);
                            regvarpers.MyPersistents.Clear();
                        }

                        APEnvironment.ObjectMgr.SetObject(moIntVars, true, this);
                        bBreakCompile = false;
                        return;
                    }
                    else if ((changedTypes.Count > 0) & bCheckTypeChanges)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(I18N("VarPersTypeChangedListHeader"));
                        int i = 0;

                        foreach (string st in changedTypes)
                        {
                            sb.AppendLine(st);
                            if (i == 30) break;
                            ++i;
                        }

                        if (changedTypes.Count > 30)
                            sb.AppendLine("...");

                        sb.AppendLine(I18N("VarPersTypeChangedListQuery"));
                        // Declining adds one error plus an information message per changed
                        // variable, sets bBreakCompile and returns without replacing the map
                        // entry. Accepting falls through and stores the new list.
                        if (APEnvironment.MessageService.Prompt(sb.ToString(), PromptChoice.YesNo, PromptResult.No, "VarPersTypeChangedListHeader") == PromptResult.No)
                        {
                            messages.Add(new MMessage(moPers, I18N("VarPersTypeChangedListErrorMessage"), (ISourcePosition)null, Severity.Error));
                            foreach (Tuple<IVariable, string> item in changedTypeVariables)
                            {
                                messages.Add(new MMessage(moPers, item.Item2, item.Item1, Severity.Information));
                            }
                            bBreakCompile = true;
                            return;
                        }
                    }
                }

                // Equal counts are compared field by field; a different count always counts as a
                // change. The map entry is replaced only on change.
                if (llistVarsOrderInternallyTmp.Count == llistVarsOrderInternally.Count)
                {
                    bListChanged = CompareIntVarLists(llistVarsOrderInternallyTmp, llistVarsOrderInternally);
                }
                else
                {
                    bListChanged = true;
                }

                if (bListChanged)
                {
                    PersistentVariables[moPers.ObjectGuid] = llistVarsOrderInternallyTmp;
                }
            }
            catch (Exception)
            {
                // force user to correct declaration part by wong initial values or unresolved symbols in comments etc.
            }
        }

        /// <summary>
        /// Either the declared variable itself has the unsupported type, giving one message, or the
        /// unsupported part lies inside its data type. In that case a second information message
        /// also points at the type's own declaration in the project found from the signature's
        /// library path, or at handle -1 if none matches.
        /// </summary>
        private static void AddUnsupportedTypeMessage(IMetaObject moPers,  UnsupportedTypeMessage unsupportedTypeMessage, IVariable varActual, LList<MMessage> messages)
        {
            if (unsupportedTypeMessage.Variable == varActual)
            {
                messages.Add(new MMessage(moPers, string.Format(Strings.UnsupportedTypeInList, unsupportedTypeMessage.Kind), varActual, unsupportedTypeMessage.Severity));
            }
            else
            {
                messages.Add(new MMessage(moPers, 
                                          string.Format(Strings.UnsupportedTypeInDataType, varActual.Type.ToString(), unsupportedTypeMessage.Kind), 
                                          varActual, 
                                          unsupportedTypeMessage.Severity));

                if (unsupportedTypeMessage.Signature != null)
                {
                    int projHandle = GetProjectById(unsupportedTypeMessage.Signature.LibraryPath)?.Handle ?? -1;

                    messages.Add(new MMessage(projHandle, 
                                              unsupportedTypeMessage.Signature.ObjectGuid, 
                                              Strings.UnsupportedTypeInDataTypeDeclaration, 
                                              unsupportedTypeMessage.Variable.SourcePosition, 
                                              Severity.Information));
                }
            }
        }

        /// <summary>
        /// Runs before a clean-all. It does nothing without a primary project or when the OEM
        /// setting NoClearAtCleanAll is true. It reconciles every object of type
        /// IPersistentGVLObject3 without type-change prompting, collects those whose list changed,
        /// and asks once (default Yes) before cleaning them all.
        /// </summary>
        private void OnClearAll(object sender, EventArgs e)
        {
            try
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null)
                    return;

                if (APEnvironment.Engine.OEMCustomization.HasValue("PersistentVariables", "NoClearAtCleanAll") && APEnvironment.Engine.OEMCustomization.GetBoolValue("PersistentVariables", "NoClearAtCleanAll"))
                    return;

                int projHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
                {
                    List<Guid> objectsToClear = new List<Guid>();

                    foreach (Guid guid in APEnvironment.ObjectMgr.GetAllObjects(projHandle))
                    {
                        IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(projHandle, guid);

                        if (typeof(IPersistentGVLObject3).IsAssignableFrom(stub.ObjectType))
                        {
                            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(projHandle, guid);
                            IPersistentGVLObject3 pobj = mo.Object as IPersistentGVLObject3;

                            bool bListChanged = false;
                            bool bBreakCompile = false;
                            bool bCheckTypeChanges = false;
                            LList<MMessage> messages = new LList<MMessage>();
                            Guid parentGuid = mo.ParentObjectGuid;

                            IPreCompileContext4 precom = APEnvironment.LanguageModelMgr.GetPrecompileContext(parentGuid) as IPreCompileContext4;
                            // The flags and messages from this call are not used; only
                            // CheckIfListIsChanged decides what gets cleaned.
                            Singleton.UpdatePersistentVarlist(mo.Object as VarPersistentObject, mo, precom, out bListChanged, out bBreakCompile, bCheckTypeChanges, messages);
                            if (pobj.CheckIfListIsChanged())
                                objectsToClear.Add(guid);
                        }
                    }

                    if (objectsToClear.Count == 0)
                        return;

                    string q = APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "CleanAllPrompt");
                    if (APEnvironment.MessageService.Prompt(q, PromptChoice.YesNo, PromptResult.Yes, "CleanAllPrompt") == PromptResult.Yes)
                    {
                        foreach (Guid guid in objectsToClear)
                        {
                            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToModify(projHandle, guid);
                            (mo.Object as IPersistentGVLObject3).CleanList();
                            APEnvironment.ObjectMgr.SetObject(mo, true, this);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// After memory location, stores for each stored entry its compiled size and the byte gap
        /// before it. Only the application's first sub-object of type IPersistentGVLObject is used,
        /// and only when it is an extended persistent VarPersistentObject.
        /// </summary>
        private void OnAfterLocation(object sender, CompileEventArgs e)
        {
            try
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null)
                    return;

                int projHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;

                IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(projHandle, e.ApplicationGuid);

                if (!typeof(IApplicationObject).IsAssignableFrom(stub.ObjectType))
                    return;

                VarPersistentObject intVarPers = null;

                // Stops at the first sub-object whose type is IPersistentGVLObject; if that object
                // is not a VarPersistentObject, the method returns.
                foreach (Guid subObjectGuid in stub.SubObjectGuids)
                {
                    IMetaObjectStub stubSubObject = APEnvironment.ObjectMgr.GetMetaObjectStub(projHandle, subObjectGuid);
                    if (!typeof(IPersistentGVLObject).IsAssignableFrom(stubSubObject.ObjectType))
                        continue;

                    IMetaObject moIntVars = APEnvironment.ObjectMgr.GetObjectToRead(projHandle, subObjectGuid);
                    intVarPers = moIntVars.Object as VarPersistentObject;
                    break;
                }
                if (intVarPers == null)
                    return;

                if (!intVarPers.ExtendedPersistent())
                    return;

                ICompileContext cc = APEnvironment.LanguageModelMgr.GetCompileContext(stub.ObjectGuid);
                if (cc == null)
                    return;

                ISignature signaturePersActual = cc.GetSignature(intVarPers.MetaObject.ObjectGuid);
                if (signaturePersActual == null)
                    return;

                IVariable prevVarPers = null;

                IScope scope = cc.CreateGlobalIScope();
                // Case-insensitive lookup by stored name; with duplicate names the later entry
                // wins.
                Dictionary<string, PersVariable> dictNameToPV = new Dictionary<string, PersVariable>(StringComparer.OrdinalIgnoreCase);
                foreach (PersVariable pv in intVarPers.MyPersistents)
                {
                    dictNameToPV[pv.Name] = pv;
                }

                foreach (IVariable varPersActual in signaturePersActual.All)
                {
                    PersVariable pv = null;

                    if (APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 10, 0))
                    {
                        string mapTo = varPersActual.GetAttributeValue("map_to");
                        if (mapTo != null)
                        {
                            dictNameToPV.TryGetValue(mapTo, out pv);
                        }
                    }

                    if (pv == null)
                        dictNameToPV.TryGetValue(varPersActual.Name, out pv);

                    int size = varPersActual.CompiledType.Size(scope);

                    if (pv != null)
                    {
                        pv.CompiledTypeSize = size;
                    }

                    // The gap is the distance from the end of the previous variable to this one.
                    // For example, the previous variable at offset 0 with size 2 and this one at
                    // offset 4 give a gap of 2; contiguous variables give 0. The first variable's
                    // gap is not set.
                    if (pv != null && prevVarPers != null)
                    {
                        int gapBefore = prevVarPers.CompiledType.Size(scope);
                        if (prevVarPers.DataLocation.Offset + gapBefore != varPersActual.DataLocation.Offset)
                        {
                            pv.GapBefore = varPersActual.DataLocation.Offset - (prevVarPers.DataLocation.Offset + gapBefore);
                        }
                        else
                        {
                            pv.GapBefore = 0;
                        }
                    }
                    // Advances even when no stored entry matched, so gaps are always measured from
                    // the directly preceding located variable.
                    prevVarPers = varPersActual;
                }
            }
            catch { } // ignore exceptions without proper user info 
        }

        /// <summary>
        /// Checks libraries for persistent-variables objects, then reconciles the application's
        /// extended persistent object and puts its language model. Messages are forwarded only for
        /// BeforeCompileEventArgs. All exceptions are swallowed.
        /// </summary>
        private void OnBeforeCompile(object sender, CompileEventArgs e)
        {
            try
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ApplicationGuid == Guid.Empty)
                    return;

                int projHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;

                CheckLibrariesDoNotContainPersistenObject(e as BeforeCompileEventArgs);

                IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(projHandle, e.ApplicationGuid);

                if (!typeof(IApplicationObject).IsAssignableFrom(stub.ObjectType))
                    return;

                VarPersistentObject intVarPers = null;
                IMetaObject moIntVars = null;

                foreach (Guid subObjectGuid in stub.SubObjectGuids)
                {
                    IMetaObjectStub stubSubObject = APEnvironment.ObjectMgr.GetMetaObjectStub(projHandle, subObjectGuid);
                    if (!typeof(IPersistentGVLObject).IsAssignableFrom(stubSubObject.ObjectType))
                        continue;

                    moIntVars = APEnvironment.ObjectMgr.GetObjectToRead(projHandle, subObjectGuid);
                    intVarPers = moIntVars.Object as VarPersistentObject;
                    break;
                }

                if (intVarPers == null)
                    return;

                if (!intVarPers.ExtendedPersistent())
                    return;
                
                IPreCompileContext4 precom = APEnvironment.LanguageModelMgr.GetPrecompileContext(stub.ObjectGuid) as IPreCompileContext4;
                if (precom == null)
                    return;

                bool bListChanged = false;
                bool bBreakCompile = false;

                // Prompting about type changes happens only for genuine BeforeCompileEventArgs;
                // other compile events reconcile without asking.
                bool bCheckTypeChanges = e is BeforeCompileEventArgs;

                LList<PersistentVariableManager.MMessage> messages = new LList<MMessage>();

                UpdatePersistentVarlist(intVarPers, moIntVars, precom, out bListChanged, out bBreakCompile, bCheckTypeChanges, messages);

                // UpdatePersistentVarlist may have stored a modified copy through SetObject, so
                // the object is read again before its language model is put.
                intVarPers = APEnvironment.ObjectMgr.GetObjectToRead(moIntVars.ProjectHandle, moIntVars.ObjectGuid).Object as VarPersistentObject; // important  again: refresh int var pers values...
                if (e is BeforeCompileEventArgs)
                {
                    foreach (MMessage message in messages)
                    {
                        (e as BeforeCompileEventArgs).AddMessage(message);
                    }
                }
                // DoInternalList is true only for the duration of PutLanguageModel.
                intVarPers.DoInternalList = true;
                APEnvironment.LanguageModelMgr.PutLanguageModel(intVarPers, false);
                intVarPers.DoInternalList = false;
            }
            catch { } // ignore exceptions without proper user info 
        }

        private static void CheckLibrariesDoNotContainPersistenObject(BeforeCompileEventArgs beforeCompEventArgs)
        {
            if (!APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 18, 0))
                return;

            foreach (var s in APEnvironment.LMServiceProvider.PreCompileService.AllPrecompiledSignatures(true, false))
            {
                if (s.GetFlag(SignatureFlag.StandardProbe) && 
                    s.GetAttributeValue("authentification") == VarPersistentObject.GUID_AUTHENTIFICATION.ToString())
                {
                    var project = GetProjectById(s.LibraryPath);
                    var metaObj = APEnvironment.ObjectMgr.GetObjectToRead(project.Handle, s.ObjectGuid);

                    beforeCompEventArgs?.AddMessage(new MMessage(metaObj, Strings.Error_LibrariesMayNotContainPersistentVarsObject, (ISourcePosition)null, Severity.Warning));
                }
            }
        }

        /// <summary>
        /// A null or empty id means the primary project; otherwise the id is matched
        /// case-insensitively, and null is returned when none matches.
        /// </summary>
        private static IProject GetProjectById(string stId)
        {
            if (string.IsNullOrEmpty(stId))
                return APEnvironment.Engine.Projects.PrimaryProject;

            foreach (var proj in APEnvironment.Engine.Projects.Projects)
            {
                if (string.Compare(stId, proj.Id, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return proj;
                }
            }
            return null;
        }


        /// <summary>
        /// Converts a declared variable into its stored form. Convert.ToString turns null values
        /// into empty strings. TypeSize and TypeCRC are not set here; callers assign them
        /// afterward.
        /// </summary>
        public static void CopyVar(IVariable persVarOld, out PersVariable persVarNew)
        {
            persVarNew = new PersVariable();
            persVarNew.SourcePosition = Convert.ToString(persVarOld.SourcePosition.Position);
            persVarNew.SourcePositionOffset = persVarOld.SourcePosition.PositionOffset;
            persVarNew.Attributes = persVarOld.Attributes;
            // Values are added in attribute order, so AttributesValue stays index-aligned with
            // Attributes.
            foreach (string st in persVarOld.Attributes)
                persVarNew.AttributesValue.Add(persVarOld.GetAttributeValue(st));
            persVarNew.Initial = Convert.ToString(persVarOld.Initial);
            persVarNew.Name = Convert.ToString(persVarOld.OrgName);
            persVarNew.Type = Convert.ToString(persVarOld.Type);
            persVarNew.Address = Convert.ToString(persVarOld.Address);
            persVarNew.Comment = persVarOld.Comment;
            persVarNew.TypeUserdef = Convert.ToString(persVarOld.Type.Class);
        }

        /// <summary>
        /// Copies a stored entry under a new name, keeping size, CRC, compiled size and gap, so a
        /// placeholder describes the same storage as the entry it replaces.
        /// </summary>
        public static void CopyVar2(PersVariable persVarOld, string stPersVarNewName, out PersVariable persVarNew)
        {
            persVarNew = new PersVariable();
            persVarNew.SourcePosition = persVarOld.SourcePosition;
            persVarNew.SourcePositionOffset = persVarOld.SourcePositionOffset;
            persVarNew.Attributes = persVarOld.Attributes;
            foreach (string st in persVarOld.AttributesValue)
                persVarNew.AttributesValue.Add(st);
            persVarNew.Initial = persVarOld.Initial;
            persVarNew.Name = stPersVarNewName;
            persVarNew.Type = persVarOld.Type;
            // since 3.5.15.0, address attribute has been removed entirely
            persVarNew.Address = APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 15, 0) ? String.Empty : persVarOld.Address;
            persVarNew.Comment = persVarOld.Comment;
            persVarNew.TypeUserdef = persVarOld.TypeUserdef;
            persVarNew.TypeSize = persVarOld.TypeSize;
            persVarNew.TypeCRC = persVarOld.TypeCRC;
            persVarNew.CompiledTypeSize = persVarOld.CompiledTypeSize;
            persVarNew.GapBefore = persVarOld.GapBefore;
        }

        /// <summary>
        /// Returns true as soon as any entry differs in name, type, initial value, address, source
        /// position, offset, comment, attribute names or attribute values, each compared by
        /// position. TypeSize, TypeCRC, CompiledTypeSize and GapBefore are not compared.
        /// </summary>
        private bool CompareIntVarLists(LList<PersVariable> varsOrderInternallyTmp, LList<PersVariable> _varsOrderInternally)
        {
            bool bListChanged = false;
            if (varsOrderInternallyTmp.Count != _varsOrderInternally.Count)
                return true;

            for (int i = 0; i <= varsOrderInternallyTmp.Count - 1; ++i)
            {
                if ((varsOrderInternallyTmp[i].Name == _varsOrderInternally[i].Name) &&
                (varsOrderInternallyTmp[i].Type == _varsOrderInternally[i].Type) &&
                (varsOrderInternallyTmp[i].Initial == _varsOrderInternally[i].Initial) &&
                (varsOrderInternallyTmp[i].Address == _varsOrderInternally[i].Address) &&
                (varsOrderInternallyTmp[i].SourcePosition == _varsOrderInternally[i].SourcePosition) &&
                (varsOrderInternallyTmp[i].SourcePositionOffset == _varsOrderInternally[i].SourcePositionOffset) &&
                (varsOrderInternallyTmp[i].Comment == _varsOrderInternally[i].Comment))
                {
                    if (varsOrderInternallyTmp[i].Attributes.Length == _varsOrderInternally[i].Attributes.Length)
                    {
                        // A mismatch here sets the flag and leaves only this inner loop, but the
                        // flag stays true, so the method result is still "changed".
                        for (int j = 0; j < varsOrderInternallyTmp[i].Attributes.Length; ++j)
                            if (varsOrderInternallyTmp[i].Attributes[j] != _varsOrderInternally[i].Attributes[j])
                            {
                                bListChanged = true;
                                break;
                            }
                    }
                    else
                    {
                        bListChanged = true;
                        break;
                    }
                    if (varsOrderInternallyTmp[i].AttributesValue.Count == _varsOrderInternally[i].AttributesValue.Count)
                    {
                        for (int j = 0; j < varsOrderInternallyTmp[i].AttributesValue.Count; ++j)
                            if (varsOrderInternallyTmp[i].AttributesValue[j] != _varsOrderInternally[i].AttributesValue[j])
                            {
                                bListChanged = true;
                                break;
                            }
                    }
                    else
                    {
                        bListChanged = true;
                        break;
                    }
                }
                else
                {
                    bListChanged = true;
                    break;
                }
            }

            return bListChanged;
        }

    }
}
