/*
 * Exports the primary library project's compiled signatures through an RTS component exporter.
 * Settings come either from a dialog, which CreateBatchArguments turns into "Key=Value" strings,
 * or from batch arguments in that same format, which ExecuteBatch parses through
 * ParseBatchArguments. ExecuteBatch rebuilds the active application, gets a compile context,
 * filters its signatures with FilterSignatures and orders them with SortByDependencies before
 * running the exporter. The instance field _bExportLibTypes is written during argument handling
 * and read by SortedInsert, so parsing must come before sorting. BuildCommandCategory supplies the
 * category GUID, read from its own TypeGuid attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Core.Project;
using PELTELOR.ElreVia.Controls.Common;
using PELTELOR.ElreVia.LanguageModelUtilities;

namespace PELTELOR.ElreVia.BuildCommands
{
	[TypeGuid("{5EC8443B-9818-42dd-A488-C56CEAA16835}")]
	[AssociatedOnlineHelpTopic("elrevia.chm::/_cds_cmd_generate_runtime_system_files.htm")]
	[AssociatedOnlineHelpTopic("core.BuildCommands.Build.chm::/generate_runtime_system_files.htm")]
	public class GenerateExtLibM4 : IStandardCommand
	{
		public void	AddedToUI   ()		{}
		public void RemovedFromUI  ()		{}

		/// <summary>
		/// Proposes the primary project's folder and file name in the dialog and returns null if
		/// the user cancels. Dialog state is restored before the dialog is shown and stored only on
		/// OK. String.Format turns bool settings into "True" or "False", the only spellings
		/// ParseBoolParameter accepts. No CAA argument is emitted, so ExecuteBatch can only enable
		/// CAA here through the "CAA" name prefix.
		/// </summary>
		public string[] CreateBatchArguments()
		{
			string			stProjectDir		    = APEnvironment.Engine.Projects.PrimaryProject.Path;
			string			stDir					= Path.GetDirectoryName(stProjectDir);
			string			stProjectName			= Path.GetFileNameWithoutExtension(stProjectDir);		
			GenerateRtsFilesDialog dlg				= new GenerateRtsFilesDialog();
			dlg.Initialize(stDir, stProjectName, true, false);
			DialogHelper.RestoreStateWithPosition(dlg, GenerateRtsFilesDialog.STATE_GUID);
			if (dlg.ShowDialog(APEnvironment.FrameForm) != DialogResult.OK)
				return null;
			DialogHelper.StoreState(dlg, GenerateRtsFilesDialog.STATE_GUID);

			return new LList<string> {"Path=" + dlg.Directory,
                "Name=" + dlg.ProjectName,
                string.Format ("{0}={1}", ArgumentM4, dlg.GenerateM4),
                string.Format ("{0}={1}", ArgumentC, dlg.GenerateC),
                string.Format ("{0}={1}", ArgumentExportLibTypes, dlg.ExportLibTypes),
                string.Format ("{0}={1}", ArgumentUseOriginalTypeNames, dlg.UseOriginalTypeNames)
            }.ToArray();
		}

		public string ToolTipText
		{
			get
			{
				return Name;
			}
		}
	
		public Icon LargeIcon 
		{
			get 
			{
				// SmallIcon returns null, so the command has no icon of either size.
				return SmallIcon; 
			}
		}
	
		public string Description
		{
			get
			{			
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"GenerateExtLibM4_Description");
			}
		}

		public bool IsVisible(bool bContextMenu)
		{
			// Shown only in main menus, never in context menus, and only while the primary project
			// is a library.
			return !bContextMenu && BuildCommandHelper.PrimaryProjectIsLibrary;
		}

		public string Name
		{
			get
			{			
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"GenerateExtLibM4_Name");
			}
		}
		
		public bool Enabled 
		{
			get 
			{ 
				// CreateBatchArguments and ExecuteBatch read PrimaryProject, so the command is
				// enabled only while one exists.
				return APEnvironment.Engine.Projects.PrimaryProject != null;
			}
		}

		/// <summary>
		/// Keys for the left side of each "Key=Value" batch argument. The switch in
		/// ParseBatchArguments compares them case-sensitively.
		/// </summary>
		private const string ArgumentPath = "Path";
		private const string ArgumentName = "Name";
		private const string ArgumentM4 = "M4";
		private const string ArgumentC = "C";
        private const string ArgumentCAA = "CAA";
        private const string ArgumentExportLibTypes = "ExportLibTypes";
        private const string ArgumentUseOriginalTypeNames = "UseOriginalTypeNames";
        

        /// <summary>
        /// Accepts exactly "True" or "False". Any other spelling, such as "true" or "1", throws
        /// ArgumentException, and the message quotes the whole assignment.
        /// </summary>
        private bool ParseBoolParameter(string stSingleParameterAssignment, string stRValue)
        {
            switch (stRValue)
            {
                case "False":
                    return false;
                case "True":
                    return true;
            }
            throw new ArgumentException("invalid argument: " + stSingleParameterAssignment);
        }
        
		/// <summary>
		/// Every out value is reset first, so Path and Name stay null unless given, even though
		/// ExecuteBatch had proposed defaults. A repeated key overwrites its earlier value. An
		/// unknown key throws NotSupportedException.
		/// </summary>
		private void ParseBatchArguments (string[] arguments,
                                         out string stProjectDir, 
                                         out string stProjectName, 
                                         out bool bGenerateM4, 
                                         out bool bGenerateC,
                                         out bool bUseCAAGuidelines,
                                         out bool bExportLibTypes,
                                         out bool bUseOriginalTypeNames
        )
		{
			stProjectDir		    = null;
			stProjectName			= null;
			bGenerateM4				= true;
			bGenerateC				= false;
            bUseCAAGuidelines       = false;
            bExportLibTypes = false;
            bUseOriginalTypeNames = false;
            
			foreach (string stArg in arguments)
			{
				// Exactly one '=' is required. "Path=C:\\x" gives two parts, and "Path=" gives an
				// empty value. "Path=a=b" gives three parts and throws.
				string [] parts = stArg.Split ('=');
				if (parts.Length != 2)
					throw new ArgumentException (string.Format ("incomplete argument: {0}", stArg));

				switch (parts[0])
				{
				case ArgumentPath:
					stProjectDir = parts[1];
					break;
				case ArgumentName:
					stProjectName = parts[1];
					break;
				case ArgumentM4:
					bGenerateM4 = ParseBoolParameter(stArg, parts[1]);
					break;
				case ArgumentC:
					bGenerateC = ParseBoolParameter(stArg, parts[1]);
					break;
                case ArgumentCAA:
                    bUseCAAGuidelines = ParseBoolParameter(stArg, parts[1]);
                    break;
                case ArgumentExportLibTypes:
                    bExportLibTypes = ParseBoolParameter(stArg, parts[1]);
                    break;
                case ArgumentUseOriginalTypeNames:
                    bUseOriginalTypeNames = ParseBoolParameter(stArg, parts[1]);
                    break;
                default:
					throw new NotSupportedException(string.Format ("m4 export parameter not supported: {0}", stArg));
				}
			}
		}

		public void ExecuteBatch(string[] arguments)
		{		
			if (arguments == null)
				throw new ArgumentNullException("arguments");

			// These project-derived defaults survive only when the argument array is empty.
			string stProjectPath = APEnvironment.Engine.Projects.PrimaryProject.Path;
			string		stProjectDir		    = Path.GetDirectoryName(stProjectPath);
			string		stProjectName			= Path.GetFileNameWithoutExtension(stProjectPath);		
			bool		bGenerateM4				= true;
			bool		bGenerateC				= false;
            bool        bUseCAAGuidelines       = false;
            bool        bUseOriginalTypeNames = false;
            _bExportLibTypes = false;
            
			// Any non-empty argument list replaces every default, so a batch call must then pass
			// Path and Name explicitly.
			if (arguments.Length != 0)
				ParseBatchArguments(arguments, out stProjectDir, out stProjectName, out bGenerateM4, out bGenerateC, out bUseCAAGuidelines, out _bExportLibTypes, out bUseOriginalTypeNames);
			if (stProjectDir == null || stProjectName == null)
			{
				APEnvironment.MessageService.Error(
					APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"Err_MissingName"),
					"Err_MissingName");
				return;
			}
			// A project name such as "CAA_Tools" forces CAA guidelines on, whatever the CAA
			// argument said.
			if (stProjectName.StartsWith(ArgumentCAA))
				bUseCAAGuidelines = true;
								
			// Forces a full rebuild, cleans and builds the active application. If the build fails,
			// an error is reported and the method stops before any messages are cleared or files
			// exported.
			BuildCommandHelper.ForceRebuildAll(BuildCommandHelper.ActiveApplicationGuid);
			BuildCommandHelper.Clean(BuildCommandHelper.ActiveApplicationGuid);
			if (!BuildCommandHelper.Build(BuildCommandHelper.ActiveApplicationGuid))							
			{
				APEnvironment.MessageService.Error(
					APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"Err_M4CompileErrors"),
					"Err_M4CompileErrors");
				return;
			}
			
			// If no compile context exists for Guid.Empty, builds that target once and asks again.
			// If it is still missing, the method returns without a message.
			ICompileContext compileContext = APEnvironment.LanguageModelMgr.GetCompileContext (Guid.Empty);
			if (compileContext == null)
			{
				BuildCommandHelper.Build (Guid.Empty);
				compileContext = APEnvironment.LanguageModelMgr.GetCompileContext (Guid.Empty);
			}
			if (compileContext == null)
				return;
			
			// Removes earlier messages of this command's category so that only the current run's
			// exporter messages remain.
			APEnvironment.MessageStorage.ClearMessages (MessageCategory);

			uint		uiLibVersion			= 0;
			string		stVersion				= BuildCommandHelper.GetLibraryVersion(APEnvironment.Engine.Projects.PrimaryProject.Handle);
			if (stVersion != null)
			{
				try
				{
					string[] saVersion = stVersion.Split('.');				
					byte	u1				= 0;
					byte	u2				= 0;
					byte	u3				= 0;
					byte	u4				= 0;
					for(int i = 0; i < saVersion.Length; ++i)
					{					
						switch(i)
						{
							case 0: u1 = byte.Parse(saVersion[0]); break;
							case 1: u2 = byte.Parse(saVersion[1]); break;
							case 2: u3 = byte.Parse(saVersion[2]); break;
							case 3: u4 = byte.Parse(saVersion[3]); break;
						}
						// The value is repacked after each part. If byte.Parse fails, for example
						// on "1.300", the catch reports the error but uiLibVersion keeps what was
						// packed before the failure (0x01000000), and the export goes on.
						uiLibVersion = ((uint)u1 << 24) | ((uint)u2 << 16) | ((uint)u3 << 8) | (uint)u4;
					}
				}
				catch
				{
					string stErr = string.Format(APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"Err_InvalidLibraryVersion"), stVersion);
					APEnvironment.MessageService.Error(
						stErr,
						"Err_InvalidLibraryVersion");
				}
			}
			
			string		stLibNamespace			= "";
			// The library namespace is only used under CAA guidelines. Otherwise the exporter gets
			// an empty string.
			if (bUseCAAGuidelines)
				stLibNamespace			= BuildCommandHelper.GetLibraryNamespace(APEnvironment.Engine.Projects.PrimaryProject.Handle);

            LList<ISignature> filteredSigns = FilterSignatures((compileContext.AllSignatures));
            LList<PELTELOR.ElreVia.Core.LanguageModel.ISignature> sortedSigns = SortByDependencies(filteredSigns, compileContext);
            
			// The exporter must implement IRTSComponentExporter3 or this cast throws.
			// UseOriginalTypeNames is only passed on when it also implements
			// IRTSComponentExporter4, and is otherwise ignored.
			IRTSComponentExporter3		rtsExporter			= (IRTSComponentExporter3)APEnvironment.CreateRTSComponentExporter();
			rtsExporter.ProjectDirectory = stProjectDir;
			rtsExporter.ProjectName = stProjectName;
			rtsExporter.Namespace		=  stLibNamespace;
			rtsExporter.Placeholder		= BuildCommandHelper.GetLibraryPlaceholder(APEnvironment.Engine.Projects.PrimaryProject.Handle);
			rtsExporter.GenerateM4		= bGenerateM4;
			rtsExporter.GenerateC		= bGenerateC;
			rtsExporter.UseCAAGuidelines= bUseCAAGuidelines;
			rtsExporter.LibVersion		= uiLibVersion;
			rtsExporter.MessageCategory = MessageCategory;
            if (rtsExporter is IRTSComponentExporter4)
                (rtsExporter as IRTSComponentExporter4).UseOriginalTypeNames = bUseOriginalTypeNames;
			rtsExporter.Run(compileContext, sortedSigns.ToArray());          		       
		}
        
        /// <summary>
        /// Builds the export order. Interfaces come first, ordered by OrgName through the
        /// SortedDictionary. All other kept signatures follow in dependency order. Function blocks,
        /// signatures with the EXTENDS flag and global variable lists are always kept. Functions,
        /// methods, FBs, programs and SFC actions are kept only when flagged as library functions
        /// or given the M4 export attribute. Two interfaces with the same OrgName make Add throw.
        /// </summary>
        private LList<PELTELOR.ElreVia.Core.LanguageModel.ISignature> SortByDependencies(IList<ISignature> alSigns, ICompileContext comcon)
        {
            System.Collections.Generic.SortedDictionary<string, ISignature> sdInterfaces = new System.Collections.Generic.SortedDictionary<string, ISignature>();
            ArrayList alSignNew = new ArrayList(alSigns.Count);
            Hashtable htAlreadyInserted = new Hashtable(alSigns.Count);
            // Visiting in Name order makes the result stable: signatures with no dependencies
            // between them come out alphabetically.
            foreach (PELTELOR.ElreVia.Core.LanguageModel.ISignature sign in alSigns.OrderBy(sign => sign.Name))
            {
                if (sign.HasAttribute(RTSExportAttributes.ATTRIBUTE_M4EXPORT_HIDE))
                    continue;
                if (sign.GetFlag(SignatureFlag.INTERFACE))
                {
                    sdInterfaces.Add(sign.OrgName, sign);
                    continue;
                }
                bool bIncludePou = (sign.GetFlag(SignatureFlag.LIBRARY_FUNCTION) || sign.HasAttribute(RTSExportAttributes.ATTRIBUTE_M4EXPORT));
                bool bExportSignature = (sign.GetFlag(SignatureFlag.FUNCTION_BLOCK) || sign.GetFlag(SignatureFlag.EXTENDS) || sign.POUType == Operator.OP_VAR_GLOBAL_LIST);
                bool bExportPou = (sign.POUType == Operator.OP_FUNCTION || sign.POUType == Operator.OP_METHOD || sign.POUType == Operator.OP_FB || sign.POUType == Operator.OP_PROGRAM || sign.POUType == Operator.OP_SFC_ACTION);
                if (bExportSignature || (bExportPou && bIncludePou))
                {
                    // The scope built for each signature resolves the base, interface and type ids
                    // that SortedInsert follows.
                    IScope2 scope = comcon.CreateIScope(sign.Id) as IScope2;
                    SortedInsert(sign, alSignNew, htAlreadyInserted, scope);
                }
            }

            LList<ISignature> all = new LList<ISignature>(alSignNew.Count);
            foreach (System.Collections.Generic.KeyValuePair<string, ISignature> kvp in sdInterfaces)
            {
                all.Add(kvp.Value);
            }
            foreach (PELTELOR.ElreVia.Core.LanguageModel.ISignature sign in alSignNew)
            {
                // An interface pulled in as a dependency is already at the front, so it is not
                // added again. Contains is a linear search, so this loop is quadratic in the
                // signature count.
                if (all.Contains(sign) == false)
                    all.Add(sign);
            }
            return all;
        }

		/// <summary>
		/// Keeps only signatures with an empty LibraryPath, whose OrgName has no "__" and that are
		/// not compiler interfaces or hidden by the M4 export attribute. Unused signatures are
		/// dropped except global variable lists and programs. Library signatures can therefore only
		/// reach the export through SortedInsert following dependencies.
		/// </summary>
		public LList<PELTELOR.ElreVia.Core.LanguageModel.ISignature> FilterSignatures(PELTELOR.ElreVia.Core.LanguageModel.ISignature[] signatures)
		{
			LList<PELTELOR.ElreVia.Core.LanguageModel.ISignature> alSignCurrent = new LList<PELTELOR.ElreVia.Core.LanguageModel.ISignature>();
			foreach (PELTELOR.ElreVia.Core.LanguageModel.ISignature sign in signatures)
			{
				if (sign.LibraryPath != string.Empty)
					continue;
				if (sign.OrgName.Contains("__"))
					continue;
				if (sign.GetFlag(SignatureFlag.COMPILER_INTERFACE))
					continue;
				if (sign.GetFlag(SignatureFlag.NOT_USED) && sign.POUType != Operator.OP_VAR_GLOBAL_LIST && sign.POUType != Operator.OP_PROGRAM)
					continue;
				if (sign.HasAttribute(RTSExportAttributes.ATTRIBUTE_M4EXPORT_HIDE))
					continue;

				alSignCurrent.Add(sign);
			}
			return alSignCurrent;
		}
        
        /// <summary>
        /// Depth-first, post-order insert. The base signature, then implemented interfaces, then
        /// the types of the signature's variables are appended before the signature itself. Marking
        /// the id as visited before recursing ends reference cycles, and in a cycle the member
        /// reached first is appended last.
        /// </summary>
        internal bool SortedInsert(ISignature sign, ArrayList alSignNew, Hashtable htAlreadyInserted, IScope2 scope)
        {
            if (htAlreadyInserted[sign.Id] != null)
                return true;
            htAlreadyInserted.Add(sign.Id, sign);
            // Library signatures are still marked as visited, but neither they nor their
            // dependencies are appended unless ExportLibTypes was requested.
            if (_bExportLibTypes == false && !string.IsNullOrEmpty (sign.LibraryPath))
                return true;
            ISignature sigBase = scope[sign.BaseSignatureId];
            if (sigBase != null)
                if (!SortedInsert(sigBase, alSignNew, htAlreadyInserted, scope))
                    return false;
            foreach (int signId in sign.InterfaceIds)
            {
                ISignature implements = scope[signId];
                if (implements != null)
                    if (!SortedInsert(implements, alSignNew, htAlreadyInserted, scope))
                        return false;
            }
            foreach (IVariable2 var in sign.All)
            {
                // Variables with the property attribute add no type dependency.
                if (var.HasAttribute(CompileAttributes.ATTRIBUTE_PROPERTY))
                    continue;
                ICompiledType tType = var.CompiledType;
                // An array of pointers to arrays, for example ARRAY OF POINTER TO ARRAY OF T,
                // loses its outer arrays in the array overload. The next call then strips the
                // pointer and the inner array, leaving T, so T is exported before this signature.
                if (tType.Class == TypeClass.ARRAY)
                    tType = GetRealBaseType(tType as IArrayType);
                tType = GetRealBaseType(tType);
                ISignature signType = null;
                // Only user-defined and enum types carry a signature id to follow. Basic types add
                // no dependency.
                if (tType.Class == TypeClass.USERDEF)
                {
                    IUserdefType ut = tType as IUserdefType;
                    signType = scope[ut.SignatureId];
                }
                else if (tType.Class == TypeClass.ENUM)
                {
                    IEnumType2 enumType = tType as IEnumType2;
                    signType = scope[enumType.SignatureId];
                }
                if (signType != null)
                    if (!SortedInsert(signType, alSignNew, htAlreadyInserted, scope))
                        return false;
            }
            // A hidden signature reached as a dependency still gets its own dependencies appended
            // above, but is itself left out.
            if (sign.HasAttribute(RTSExportAttributes.ATTRIBUTE_M4EXPORT_HIDE))
                return true; // User hides this signature not the depended ones		

            alSignNew.Add(sign);
            return true;
        }

        /// <summary>
        /// Strips any mix of pointer and array layers and returns the first type that is neither.
        /// </summary>
        private static ICompiledType GetRealBaseType(ICompiledType type)
        {
            if (type.Class == TypeClass.POINTER)
                return GetRealBaseType(type as IPointerType);
            else if (type.Class == TypeClass.ARRAY)
                return GetRealBaseType(type as IArrayType);
            return type;
        }

        /// <summary>
        /// Both branches keep unwrapping until the type is neither a pointer nor an array.
        /// </summary>
        private static ICompiledType GetRealBaseType(IPointerType ptrtype)
        {
            ICompiledType baseType = ptrtype.Base as ICompiledType;
            if (baseType.Class != TypeClass.POINTER)
                return GetRealBaseType(baseType);
            return GetRealBaseType(baseType as IPointerType);
        }
        /// <summary>
        /// Stops at the first base that is not an array, even if it is a pointer. This is why
        /// SortedInsert passes the result through the general overload again.
        /// </summary>
        private static ICompiledType GetRealBaseType(IArrayType arrtype)
        {
            ICompiledType baseType = arrtype.Base as ICompiledType;
            if (baseType.Class != TypeClass.ARRAY)
                return baseType;
            return GetRealBaseType(baseType as IArrayType);
        }

		/// <summary>
		/// Created lazily on first use and stored in a static field, so all instances share one
		/// category.
		/// </summary>
		private static IMessageCategory MessageCategory
		{
			get
			{
				if (_messageCategory == null)
					_messageCategory = new GenerateFilesMessageCategory();
				return _messageCategory;
			}
			set { _messageCategory = value; }
		}
		static IMessageCategory _messageCategory = null;

	
		public System.Drawing.Icon SmallIcon
		{
			get
			{
				return null;
			}
		}

		public Guid			Category					
		{
			get{ return BuildCommandCategory.Guid;}
		}

		/// <summary>
		/// Words that select this command in batch mode.
		/// </summary>
		static readonly string[] BATCH_COMMAND = new string[] {"project", "generateextlibm4"};
		public string[] BatchCommand
		{
			get{return BATCH_COMMAND;}
		}
        /// <summary>
        /// Reset at the start of each ExecuteBatch run and filled from the ExportLibTypes argument.
        /// SortedInsert reads it.
        /// </summary>
        bool _bExportLibTypes;
	}


	[TypeGuid("{414200CE-C35B-4217-93A1-2D86F73732B0}")]
	public class BuildCommandCategory : ICommandCategory
	{
		/// <summary>
		/// Reads the TypeGuid attribute on this class through reflection. Indexing
		/// custAttributes[0] throws if that attribute is absent.
		/// </summary>
		public static Guid Guid
		{
			get
			{
				object[] custAttributes=typeof(BuildCommandCategory).GetCustomAttributes(typeof(TypeGuidAttribute),false);
				TypeGuidAttribute typeGuidAttribute=(TypeGuidAttribute)custAttributes[0];
				return typeGuidAttribute.Guid;
			}
		}
		public string Description
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"BuildCategory_Description");
			}
		}

		public string Text
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings),"BuildCategory_Text");
			}
		}
	}
}
