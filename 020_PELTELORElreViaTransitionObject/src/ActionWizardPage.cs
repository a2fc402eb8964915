/*
 * A Windows Forms page where the user picks the implementation language and the name for a new
 * transition object. On load it fills the language list with the usable implementation object
 * factories and preselects the one stored in OptionsHelper.Language. It fills the name list from
 * the "__set"/"__get" transition methods of the selected object's base and interface signatures.
 * Validate checks both inputs and, once they pass, stores the chosen factory's type guid back into
 * OptionsHelper.Language so the next load preselects it. The owning factory reads the result
 * through ImplementationObjectFactory and ObjectNameControl.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImplementationObject;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.TransitionObject
{
	/// <summary>
    /// Provides a wizard page for creating a <see cref="TransitionObject"/>.<para>
	/// </para>
	/// </summary>
	public class ActionWizardPage : System.Windows.Forms.UserControl, PELTELOR.ElreVia.Core.Views.IValidateableControl
	{
        System.Windows.Forms.Label _nameLabel;
        System.Windows.Forms.ComboBox _languageComboBox;
        System.Windows.Forms.Label _languageLabel;
        /// <summary>
        /// Only FormattingEnabled is set, so the user can still type a name that is not in the
        /// list; Validate checks the trimmed Text rather than the selected item.
        /// </summary>
        System.Windows.Forms.ComboBox _cbName;
 
		private System.ComponentModel.Container components = null;

		public ActionWizardPage()
		{
			InitializeComponent();
		}

		internal Control ObjectNameControl
			{ get { return _cbName; } }

	    internal IImplementationObjectFactory ImplementationObjectFactory
		{
			get
			{
				// Null before OnLoad has filled the list, or when no factory was usable.
				if(_languageComboBox.SelectedItem != null)
					return ((ImplObjectFactoryEntry)_languageComboBox.SelectedItem).Factory;

				else
					return null;
			}
		}

        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
        }

        /// <summary>
        /// Lies die ApplicationGuid aus dem Projekt, um an die Signaturen zu gelangen
        /// </summary>
        private Guid ApplicationGuid
        {
            get
            {
                // Walks upward from the single selected node through its parents and returns the
                // guid of the first node whose object implements IApplicationObject. The result is
                // Guid.Empty when the selection is not exactly one node or no such node exists.
                IProject proj = APEnvironment.Engine.Projects.PrimaryProject;
                Debug.Assert(proj != null);
                ISVNode[] selnodes = proj.SelectedSVNodes;
                if (selnodes != null && selnodes.Length == 1)
                {
                    for (ISVNode node = selnodes[0]; node != null; node = node.Parent)
                    {
                        // A node without an object guid is skipped, but the walk still continues
                        // to its parent.
                        if (node.ObjectGuid != Guid.Empty)
                        {
                            IMetaObjectStub obj = APEnvironment.ObjectMgr.GetMetaObjectStub(proj.Handle, node.ObjectGuid);
                            if (obj != null && typeof(PELTELOR.ElreVia.ApplicationObject.IApplicationObject).IsAssignableFrom(obj.ObjectType))
                                return obj.ObjectGuid;
                        }
                    }
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Enummeriert alle Basissignaturen des geclickten Objektes,
        /// und schaut in den Subsignaturen, ob darin eine Methode "__set" oder "__get" ist.
        /// </summary>
        private IEnumerable<string> GetTransitionsForBaseSignaturesOfCurrentSelection()
        {
            // As an iterator this body runs only when enumerated, which happens in OnLoad. A
            // missing project, a selection other than one node, or a missing context, scope or
            // signature ends the sequence with no items.
            IProject proj = APEnvironment.Engine.Projects.PrimaryProject;
            if (proj != null)
            {
                // ++ Holt die Signatur (POU) des geclickten Objektes
                string thisName;
                ISVNode[] selnodes = proj.SelectedSVNodes;
                if (selnodes != null)
                {
                    if (selnodes.Length != 1)
                        yield break;
                    thisName = selnodes[0].GetMetaObjectStub().Name;
                }
                else
                {
                    yield break;
                }

                // Passed on unchanged even when no application node was found; a null context then
                // ends the sequence.
                Guid appGuid = this.ApplicationGuid;

                IPreCompileContext context = APEnvironment.LanguageModelMgr.GetPrecompileContext(appGuid);
                if (context == null)
                    yield break;

                IPrecompileScope gs = context.CreatePrecompileScope(Guid.Empty);
                if (gs == null)
                    yield break;

                ISignature6 sig = gs.FindSignatureGlobal(thisName) as ISignature6;
                // -- Holt die Signatur (POU) des geclickten Objektes
                if (sig == null)
                    yield break;

                // ++ Fülle Menu

                // Marker-Rahmen durchsuchen:
                LList<int> todoList = new LList<int>() { sig.PrecompileBaseSignatureId };
                // The base signature id comes first, then the interface ids; any negative id is
                // skipped below.
                todoList.AddRange(sig.PrecompileInterfaceSignatureIds);
                foreach (int i in todoList)
                {
                    if (i >= 0)
                    {
                        ISignature6 basesig = APEnvironment.LanguageModelMgr.GetSignatureForPrecompileID(i);
                        if (basesig != null)
                        {
                            IPreCompileContext basecontext = APEnvironment.LanguageModelMgr.GetPrecompileContextOfSignature(basesig);
                            foreach (ISignature sub in basecontext.GetSubSignatures(basesig.ObjectGuid))
                            {
                                // A sub-signature counts only if it is a method, carries the
                                // "transition" attribute and its name starts with "__set" or
                                // "__get", ignoring case.
                                if (sub != null && sub.POUType == Operator.Method && sub.HasAttribute("transition"))
                                {
                                    if (sub.Name.StartsWith("__set", StringComparison.OrdinalIgnoreCase)
                                        || sub.Name.StartsWith("__get", StringComparison.OrdinalIgnoreCase)
                                        )
                                    {
                                        // Strips the five-character prefix, so "__setSpeed" and
                                        // "__GETSpeed" both yield "Speed"; a set/get pair
                                        // therefore yields the same name twice.
                                        string name = sub.Name.Substring(5);
                                        yield return name;
                                    }
                                }
                            }
                        }
                    }
                }
                // -- Fülle Menu
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Load factories
            _languageComboBox.Items.Clear();
            // A factory implementing IImplementationObjectFactory2 is kept only while IsAvailable
            // is true; every other factory is always kept.
            ImplObjectFactoryEntry[] entries = APEnvironment.CreateImplementationObjectFactories()
                .Where(f => !(f is IImplementationObjectFactory2) || ((IImplementationObjectFactory2)f).IsAvailable)
                .Select(f => new ImplObjectFactoryEntry(f))
                .ToArray();
            
            // The combo box is Sorted, so item indexes follow the factory names alphabetically;
            // this is why SelectLanguage searches by type guid instead of by position.
            _languageComboBox.Items.AddRange(entries);

            // Must follow AddRange, because SelectLanguage does nothing while the list is empty.
            SelectLanguage(OptionsHelper.Language);

            // Distinct removes the duplicate left by a set/get pair; it compares case-sensitively,
            // so "Speed" and "speed" both stay.
            _cbName.DataSource = this.GetTransitionsForBaseSignaturesOfCurrentSelection().Distinct().ToLList();
        }

        #region Component Designer generated code
		/// <summary>
		/// Erforderliche Methode f?r die Designerunterst?tzung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor ge?ndert werden.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ActionWizardPage));
            this._nameLabel = new System.Windows.Forms.Label();
            this._languageComboBox = new System.Windows.Forms.ComboBox();
            this._languageLabel = new System.Windows.Forms.Label();
            this._cbName = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // _nameLabel
            // 
            resources.ApplyResources(this._nameLabel, "_nameLabel");
            this._nameLabel.Name = "_nameLabel";
            // 
            // _languageComboBox
            // 
            this._languageComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this._languageComboBox, "_languageComboBox");
            this._languageComboBox.Name = "_languageComboBox";
            this._languageComboBox.Sorted = true;
            // 
            // _languageLabel
            // 
            resources.ApplyResources(this._languageLabel, "_languageLabel");
            this._languageLabel.Name = "_languageLabel";
            // 
            // _cbName
            // 
            this._cbName.FormattingEnabled = true;
            resources.ApplyResources(this._cbName, "_cbName");
            this._cbName.Name = "_cbName";
            this.Controls.Add(_cbName);
            this.Controls.Add(this._languageComboBox);
            this.Controls.Add(this._languageLabel);
            this.Controls.Add(this._nameLabel);
            resources.ApplyResources(this, "$this");
            this.Name = "ActionWizardPage";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		#region IValidateableControl Members

		public bool Validate(ref string stMessage, ref Control failedControl)
		{
            // The name is checked first, so a bad name is reported even when no language is
            // selected either.
            if (!TransitionObject.CheckIdentifier(_cbName.Text.Trim()))
			{
				stMessage = Strings.GetString("Error.NameMustBeIdentifier");
                failedControl = _cbName;
				return false;
			}
	
			if(_languageComboBox.SelectedItem == null)
			{   
				stMessage = Strings.GetString("Error.NoLanguageSelected");
				failedControl = _languageComboBox;
				return false;
			}
			// Reached only after both checks pass, so a failed validation leaves the stored
			// language unchanged.
			OptionsHelper.Language = _languageComboBox.SelectedItem != null ? ((ImplObjectFactoryEntry)_languageComboBox.SelectedItem).TypeGuidString : String.Empty;
			return true;
		}
		#endregion

		internal void SelectLanguage(string stLanguage)
		{
			if (_languageComboBox.Items.Count > 0)
			{
				// A stored guid that matches no current factory, or a null one, falls back to
				// index 0, which is the alphabetically first factory.
				int nIndex = ImplObjectFactoryEntry.FindLanguage(_languageComboBox, stLanguage);
				if (nIndex < 0)
					nIndex = 0;
				_languageComboBox.SelectedIndex = nIndex;
			}
		}
	}
}
