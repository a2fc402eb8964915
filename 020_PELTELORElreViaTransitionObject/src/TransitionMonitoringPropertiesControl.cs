/*
 * Properties-dialog page that shows and edits a transition's monitoring settings with two check
 * boxes. Initialize stores the host editor, loads the TransitionMonitoringProperty from the object
 * to read, and only then hooks the change handler. Reload refreshes the boxes while _bDuringReload
 * is set. When the property is missing, it attaches a new default one, or makes the page read-only
 * if the object cannot be taken for modification. User changes set _bModified, and Save writes
 * both flags back only when the page is modified and the call commits.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.TransitionObject 
{
	public class TransitionMonitoringPropertiesControl : UserControl, IPropertiesEditorView, IEditor
	{
		private IEditor _editor;
		private bool _bDuringReload;
		private bool _bModified;

		private IContainer components;
		private CheckBox _cbEnableMonitoring;
		private CheckBox _cbMonitoringAsCall;

		public TransitionMonitoringPropertiesControl() {
			InitializeComponent();
		}

		#region IPropertiesEditorView Members
		
		public void Initialize(IEditor editor)
		{
			if (editor == null)
				throw new ArgumentNullException("editor");
			_editor = editor;

			IMetaObject mo = GetObjectToRead();
			Debug.Assert(mo != null);
			// read the settings
			TransitionMonitoringProperty setting = mo.GetProperty(TransitionMonitoringProperty.Guid) as TransitionMonitoringProperty;
			// With no stored property, both boxes keep their current state.
			if (setting != null)
			{
				_cbEnableMonitoring.Checked = setting.EnableMonitoring;
				_cbMonitoringAsCall.Checked = setting.MonitoringByCall;
			}
			//set enabled/disabled
			_cbMonitoringAsCall.Enabled = _cbEnableMonitoring.Checked;

			// The handlers are attached after the boxes are filled, so loading the stored values
			// does not mark the page modified.
			_cbEnableMonitoring.CheckedChanged += new System.EventHandler(CheckedChanged);
			_cbMonitoringAsCall.CheckedChanged += new System.EventHandler(CheckedChanged);
		}

		public Control Control
		{
			get { return this; }
		}

		public System.Guid ObjectGuid
		{
			get { return _editor.ObjectGuid; }
		}

		public int ProjectHandle
		{
			get { return _editor.ProjectHandle; }
		}

		public IMetaObject GetObjectToModify()
		{
			return _editor.GetObjectToModify();
		}

		public IMetaObject GetObjectToRead()
		{
			return _editor.GetObjectToRead();
		}

		public void Reload()
		{
			// Suppresses CheckedChanged while the boxes are set from stored data, so a reload does
			// not mark the page modified.
			_bDuringReload = true;

			IMetaObject mo = GetObjectToRead();
			Debug.Assert(mo != null);
	
			TransitionMonitoringProperty setting = mo.GetProperty(TransitionMonitoringProperty.Guid) as TransitionMonitoringProperty;
			if (setting != null)
			{
				_cbEnableMonitoring.Checked = setting.EnableMonitoring;
				_cbMonitoringAsCall.Checked = setting.MonitoringByCall;
			}
			else
			{
				setting = new TransitionMonitoringProperty();
				// Cleared so that a failed GetObjectToModify leaves mo null and leads to the
				// read-only branch.
				mo = null;
				// Any exception here is swallowed. A null result and a throw both end in
				// SetReadOnly.
				try
				{
					mo = GetObjectToModify();
				}
				catch
				{
				}
				if (mo != null)
					mo.AddProperty(setting);	
				else
				{
					SetReadOnly();
				}
			}
			this._bDuringReload = false;
		}

		private void SetReadOnly()
		{
			_cbEnableMonitoring.Enabled = false;
			_cbMonitoringAsCall.Enabled = false;
		}

		public void Save(bool bCommit)
		{
			if (_bModified && bCommit) 
			{
				// Cleared before the write, so a write that fails inside the try block is not
				// retried by a later Save.
				_bModified = false; 							
				try
				{
					IMetaObject mo = GetObjectToModify();
					TransitionMonitoringProperty setting = mo.GetProperty(TransitionMonitoringProperty.Guid) as TransitionMonitoringProperty;
					// Adds the property on the first save if the object still lacks one.
					if (setting == null)
					{
						setting = new TransitionMonitoringProperty();
						mo.AddProperty(setting);
					}
					setting.EnableMonitoring = _cbEnableMonitoring.Checked;
					setting.MonitoringByCall = _cbMonitoringAsCall.Checked;
				}
				catch 
				{
				}
			}
		}

		public void SetObject(int nProjectHandle, System.Guid objectGuid)
		{
			// obsolete no longer used
		}
		#endregion

		#region events handlers
		/// <summary>
		/// Shared by both boxes. Outside Reload, it keeps the second box enabled only while the
		/// first is checked, and marks the page modified.
		/// </summary>
		private void CheckedChanged(object sender, System.EventArgs e)
		{
			if (!this._bDuringReload)
			{
				this._cbMonitoringAsCall.Enabled = this._cbEnableMonitoring.Checked;
				this._bModified = true;
			}
		}
		#endregion

		#region Component Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TransitionMonitoringPropertiesControl));
			this._cbEnableMonitoring = new System.Windows.Forms.CheckBox();
			this._cbMonitoringAsCall = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// _cbEnableMonitoring
			// 
			resources.ApplyResources(this._cbEnableMonitoring, "_cbEnableMonitoring");
			this._cbEnableMonitoring.Name = "_cbEnableMonitoring";
			this._cbEnableMonitoring.UseVisualStyleBackColor = true;
			// 
			// _cbMonitoringAsCall
			// 
			resources.ApplyResources(this._cbMonitoringAsCall, "_cbMonitoringAsCall");
			this._cbMonitoringAsCall.Name = "_cbMonitoringAsCall";
			this._cbMonitoringAsCall.UseVisualStyleBackColor = true;
			// 
			// TransitionMonitoringPropertiesControl
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.Controls.Add(this._cbMonitoringAsCall);
			this.Controls.Add(this._cbEnableMonitoring);
			this.Name = "TransitionMonitoringPropertiesControl";
			resources.ApplyResources(this, "$this");
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
