/*
 * Dockable view that shows standard metric results as a table in a TreeTableView. Refill with
 * results and a scope stores them, builds a new MetricsModel that keeps the previous sort, resizes
 * the columns and hooks a native window onto the list header, which shows the metric name as a
 * tooltip. Right-clicking opens a context menu to calculate, copy, export, print, configure, open
 * a POU or draw a Kiviat diagram of the selected rows. Closing the primary project closes the
 * view, and closing the view clears its model and results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TD.SandBar;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.Common;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.StaticAnalysisManager.Commands;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.PInvoke;
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    [AssociatedOnlineHelpTopic( "ELREVIA_Static_Analysis.chm::/sa_view_standard_metrics.htm" )]
    public class StandardMetricsView : UserControl, IView
    {
        #region Fields

        /// <summary>
        /// The menu icons are loaded once from embedded resources and shared by all instances.
        /// </summary>
        private static Icon CALCULATE_ICON =
            APEnvironment.Engine.ResourceManager.GetIcon( typeof( StaticAnalysisManager ),
            "PELTELOR.ElreVia.StaticAnalysisManager.Resources.MetricsSmall.ico" );

        private static Icon COPYTABLE_ICON =
            APEnvironment.Engine.ResourceManager.GetIcon( typeof( StaticAnalysisManager ),
            "PELTELOR.ElreVia.StaticAnalysisManager.Resources.Copy.ico" );

        private static Icon PRINTTABLE_ICON =
            APEnvironment.Engine.ResourceManager.GetIcon( typeof( StaticAnalysisManager ),
            "PELTELOR.ElreVia.StaticAnalysisManager.Resources.Print.ico" );

        /// <summary>
        /// Hooks the header of the current table; it is reattached to the header on every Refill.
        /// </summary>
        private HeaderToolTipControl _httc = new HeaderToolTipControl();

        private MetricsModel _model = null;
        private IScope _scope = null;
        /// <summary>
        /// Results keyed first by signature and then by metric guid; null until Refill supplies
        /// them and again after Clear.
        /// </summary>
        private Dictionary<ISignature, Dictionary<Guid, IMetricResult>> _htMetricsResult = null;
        /// <summary>
        /// Stops a second mouse-up from opening another menu while one is already being shown or
        /// handled.
        /// </summary>
        private bool _bInContextMenu = false;

        #endregion

        #region HeaderToolTipControl

        /// <summary>
        /// Subclasses the list view's header window to show each metric column's name as a tooltip
        /// when the mouse hovers over the header.
        /// </summary>
        private class HeaderToolTipControl : NativeWindow
        {
            #region Construction
            public HeaderToolTipControl()
            {

            }
            #endregion

            #region Initialization
            /// <summary>
            /// Gets the header handle from the list view of column 0, records the header's window
            /// rectangle, releases any handle from an earlier call and then subclasses the new
            /// header, so repeated Refill calls move the hook instead of stacking it.
            /// </summary>
            public void AssignHeader(TreeTableView ttv)
            {
                _ttv = ttv;
                _model = ttv.Model as MetricsModel;
                _listView = _ttv.Columns[0].ListView;
                _ptrHeader = User32.SendMessage(_listView.Handle,
                    LVM_GETHEADER, 0, 0);
                User32.GetWindowRect(_ptrHeader, ref _rectHeader);
                this.ReleaseHandle();
                this.AssignHandle(_ptrHeader);
                this.TrackMouseEvents(HOVERLEAVE);
            }

            /// <summary>
            /// Requests hover and leave notifications for the header with a 100 ms hover time;
            /// Win32 cancels this tracking once the message is posted, so it is re-armed on every
            /// mouse move.
            /// </summary>
            private void TrackMouseEvents(uint uiFlags)
            {
                TRACKMOUSEEVENTS tme = new TRACKMOUSEEVENTS();

                tme.cbSize = (uint)Marshal.SizeOf(typeof(TRACKMOUSEEVENTS));
                tme.dwFlags = uiFlags;
                tme.hWnd = _ptrHeader;
                tme.dwHoverTime = 100;

                User32.TrackMouseEvent(ref tme);
            }

            /// <summary>
            /// Asks the list view which column lies under the given point and returns the column
            /// index from the hit-test result.
            /// </summary>
            private int GetColumnAt(int x, int y)
            {
                LVHITTESTINFO htinfo = new LVHITTESTINFO();

                htinfo.pt = new POINT();
                htinfo.pt.x = x;
                htinfo.pt.y = y;

                User32.SendMessage( this._listView.Handle, LVM_SUBITEMHITTEST, 0, ref htinfo );

                return htinfo.iSubItem;
            }
            #endregion

            #region WndProc
            protected override void WndProc(ref Message msg)
            {
                switch (msg.Msg)
                {
                    case WM_MOUSEHOVER:

                        Point ptCursor = _listView.PointToClient(Cursor.Position);
                        // The hit test uses the cursor's x with a fixed y 10 pixels below the
                        // header's bottom, so only the horizontal position chooses the column.
                        int yTT = _rectHeader.bottom + 10;
                        int iColumn = this.GetColumnAt(ptCursor.X, yTT);

                        // Outside the valid columns the tooltip is hidden and the message returns
                        // without reaching base.WndProc; column 0 leaves the tooltip as it is.
                        if(iColumn < 0 || iColumn >= _ttv.Columns.Count)
                        {
                            _toolTip.Hide(_listView);
                            return;
                        }
                        else if (iColumn > 0)
                        {
                            IStandardMetric thisStandardMetric = _model.GetMetric(iColumn);
                            // The tooltip appears only while the arrow cursor is shown and the
                            // model returns a metric for the column.
                            if (thisStandardMetric != null && Cursor.Current == Cursors.Arrow)
                            {
                                // Shown 24 pixels below the cursor so it does not cover the
                                // pointer.
                                _toolTip.Show(thisStandardMetric.Name, _listView, ptCursor.X, ptCursor.Y + 24);
                            }
                            else
                            {
                                _toolTip.Hide(_listView);
                            }
                        }
                        break;

                    case WM_MOUSELEAVE:
                        _toolTip.Hide(_listView);
                        break;

                    // Hides the tooltip as soon as the cursor is no longer an arrow, then re-arms
                    // hover and leave tracking because the last notification ended it.
                    case WM_MOUSEMOVE:
                        if (Cursor.Current != Cursors.Arrow)
                        {
                            _toolTip.Hide(_listView);
                        }
                        this.TrackMouseEvents(HOVERLEAVE);
                        break;
                }

                // Every message except the early return above goes on to the header's own window
                // procedure.
                base.WndProc(ref msg);
            }
            #endregion

            #region Fields
            /// <summary>
            /// Standard Win32 message and flag values used for the header hook.
            /// </summary>
            private const int WM_MOUSEMOVE = 0x0200;
            private const int WM_MOUSEHOVER = 0x02A1;
            private const int WM_MOUSELEAVE = 0x02A3;
            private const int LVM_GETHEADER = 0x101F;
            private const int LVM_SUBITEMHITTEST = 0x1039;
            private const uint TME_HOVER = 0x00000001;
            private const uint TME_LEAVE = 0x00000002;

            private ToolTip _toolTip = new ToolTip();
            private TreeTableView _ttv = null;
            private ListView _listView = null;
            private MetricsModel _model = null;
            private IntPtr _ptrHeader;
            private RECT _rectHeader;
            /// <summary>
            /// Hover and leave tracking are always requested together.
            /// </summary>
            private static uint HOVERLEAVE = TME_HOVER | TME_LEAVE;
            #endregion
        }
        #endregion

        #region Construction
        /// <summary>
        /// Wires the table's column click and mouse up events, the frame's ViewClosing event when
        /// the frame supports IFrame4, and the object manager's ProjectClosed event.
        /// </summary>
        public StandardMetricsView()
        {
            this.InitializeComponent();

            _treeTableView.ColumnClick += new ColumnClickEventHandler( this.OnColumnClick );
            _treeTableView.MouseUp += new MouseEventHandler( this.OnListViewMouseUp );

            // OnViewClosing is static and checks the closing view's type itself, so it clears
            // whichever StandardMetricsView is being closed.
            if (APEnvironment.Engine.Frame != null && APEnvironment.Engine.Frame is IFrame4)
            {
                ((IFrame4)APEnvironment.Engine.Frame).ViewClosing += new ViewCancelEventHandler(OnViewClosing);
            }

            APEnvironment.ObjectMgr.ProjectClosed += new ProjectClosedEventHandler(OnProjectClosed);
        }

        #endregion

        #region IView Members

        public Control[] Panes
        {
            get { return new Control[]{ _treeTableView }; }
        }

        public Control Control
        {
            get { return this; }
        }

        public Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        public Icon SmallIcon
        {
            get
            {
                return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(),
                    "PELTELOR.ElreVia.StaticAnalysisManager.Resources.MetricsSmall.ico");
            }
        }

        public string Description
        {
            get { return Strings.StandardMetricsViewDescription; }
        }

        public string Caption
        {
            get { return Strings.StandardMetricsViewName; }
        }

        public DockingPosition DefaultDockingPosition
        {
            get { return DockingPosition.Bottom; }
        }

        public DockingPosition PossibleDockingPositions
        {
            get { return DockingPosition.All; }
        }

        public bool CanExecuteStandardCommand( Guid commandGuid )
        {
            return false;
        }

        public void ExecuteStandardCommand( Guid commandGuid )
        {
        }

        #endregion

        /// <summary>
        /// Detaches from ProjectClosed when the window handle goes away; a new delegate for the
        /// same instance and method matches the one added, so removal works.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);
            APEnvironment.ObjectMgr.ProjectClosed -= new ProjectClosedEventHandler( this.OnProjectClosed );
        }

        #region OnProjectClosed

        private void OnProjectClosed(object sender, ProjectEventArgs e)
        {
            // Only closing the primary project closes the view; other projects leave it open.
            if (e.ProjectHandle == Common.PrimaryProjectHandle)
            {
                APEnvironment.Engine.Frame.CloseView(this);
            }
        }
        #endregion

        #region OnViewClosing

        private static void OnViewClosing( object sender, ViewCancelEventArgs e )
        {
            if ( e.View is StandardMetricsView )
            {
                ( e.View as StandardMetricsView ).Clear();
            }
        }
        #endregion

        #region OnColumnClick

        /// <summary>
        /// Sorts by the metric of the clicked column; when GetMetric returns no metric, Guid.Empty
        /// is passed to Sort.
        /// </summary>
        private void OnColumnClick( object sender, ColumnClickEventArgs e )
        {
            IStandardMetric m = _model.GetMetric( e.Column );
            Guid g = Guid.Empty;
            if ( m != null )
            {
                g = m.MetricGuid;
            }

            _model.Sort( g );
        }
        #endregion

        #region OnListViewMouseUp

        /// <summary>
        /// Builds and shows the context menu on any mouse button except the left, then runs the
        /// chosen action; every exception is reported through the message service and the
        /// reentrancy flag is always reset.
        /// </summary>
        private void OnListViewMouseUp( object sender, MouseEventArgs e )
        {
            try
            {
                if ( _bInContextMenu || e.Button == MouseButtons.Left )
                {
                    return;
                }

                List<IStandardMetric> lstMetricsWithLimit = new List<IStandardMetric>();
                List<int> lstMetricColumnsWithLimit = new List<int>();
                float limit = 0.0f;

                //find all columns which are metrics with limits
                for ( int iColumm = 1; iColumm < _model.ColumnCount; iColumm++ )
                {
                    IStandardMetric m = _model.GetMetric( iColumm );
                    bool bLowerLimit = m.GetLowerLimit( ref limit );
                    bool bUpperLimit = m.GetUpperLimit( ref limit );

                    if ( bLowerLimit && bUpperLimit )
                    {
                        lstMetricsWithLimit.Add( m );
                        lstMetricColumnsWithLimit.Add( iColumm );
                    }
                }

                List<MetricsResultNode> lstSelectedNodes = new List<MetricsResultNode>();

                // Collects the selected result nodes by row index for the Kiviat diagram and Open
                // POU.
                for ( int r = 0; r < _model.ChildCount; r++ )
                {
                    if ( _model.IsSelected( r ) )
                    {
                        lstSelectedNodes.Add( _model.GetChild( r ) );
                    }
                }

                // Set only after the checks above and cleared in the finally block, so it covers
                // the whole menu and the chosen action.
                _bInContextMenu = true;

                ViewStandardMetricsCommand cmd = new ViewStandardMetricsCommand();

                MenuBar lMenuBar = new MenuBar();
                MenuBarItem lButtonTop = new MenuBarItem( "" );
                MenuButtonItem lMenuItem;

                lMenuItem = new MenuButtonItem( Strings.Calculate );
                lMenuItem.Tag = "calculate";
                lMenuItem.Enabled = cmd.Enabled;
                lMenuItem.BeginGroup = true;
                lMenuItem.Icon = CALCULATE_ICON;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.CopyTable );//Copy table
                lMenuItem.Tag = "copy";
                lMenuItem.Enabled = true;
                lMenuItem.BeginGroup = true;
                lMenuItem.Icon = COPYTABLE_ICON;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.PrintTable );//Print table
                lMenuItem.Tag = "print";
                lMenuItem.Enabled = true;
                lMenuItem.BeginGroup = false;
                lMenuItem.Icon = PRINTTABLE_ICON;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.ExportTable );//Export table
                lMenuItem.Tag = "export";
                lMenuItem.Enabled = true;
                lMenuItem.BeginGroup = false;
                lMenuItem.Icon = null;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.KiviatDiagram );
                lMenuItem.Tag = "kiviat";
                // Kiviat needs at least three limited metrics and 1 to 25 selected rows; for
                // example, 3 limited metrics and 5 selected rows enable it, while 2 metrics
                // disable it whatever the selection.
                lMenuItem.Enabled = lstMetricsWithLimit.Count > 2 && lstSelectedNodes.Count > 0 && lstSelectedNodes.Count < 26;
                lMenuItem.BeginGroup = true;
                lMenuItem.Icon = null;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.Configure );//Configure
                lMenuItem.Tag = "configure";
                lMenuItem.Enabled = true;
                lMenuItem.BeginGroup = true;
                lMenuItem.Icon = null;
                lButtonTop.Items.Add( lMenuItem );
                lMenuItem = new MenuButtonItem( Strings.OpenPou );
                lMenuItem.Tag = "openpou";
                // Open POU works on exactly one row, which is why the handler below can use index
                // 0.
                lMenuItem.Enabled = lstSelectedNodes.Count == 1;
                lMenuItem.BeginGroup = true;
                lMenuItem.Icon = null;
                lButtonTop.Items.Add( lMenuItem );
                lMenuBar.Items.Add( lButtonTop );

                // Show returns the chosen item, or null when the menu is dismissed without a
                // choice.
                var clickedMenuItem = lButtonTop.Show( this, new Point( e.X, e.Y ) );

                if (clickedMenuItem == null)
                {
                    return;
                }
                if ( clickedMenuItem.Tag is string )
                {
                    var lTag = clickedMenuItem.Tag as string;

                    switch ( lTag )
                    {
                        case "calculate":
                            // Runs the metrics calculation command with an empty argument list.
                            cmd.ExecuteBatch( new string[0] );
                            break;
                        case "copy":
                            StringBuilder sb = new StringBuilder();
                            // The clipboard copy uses tab separators and false as the third
                            // argument, while the file export below uses semicolons and true.
                            _model.Export(sb, "\t", false);
                            PutTextIntoClipboard(sb.ToString());
                            break;
                        case "export":
                            SaveFileDialog saveFileDialog = new SaveFileDialog();
                            saveFileDialog.DefaultExt = "csv";
                            saveFileDialog.Filter = Strings.CSVFileFilter;
                            saveFileDialog.Title = Strings.ExportMetricSaveDialog_Title;
                            // The fixed guid identifies this dialog to FileDialogHelper, so the
                            // state it restores belongs to the metrics export alone.
                            Guid guid = new Guid("{F50BA84A-36F2-4F51-BF2B-8F08B2D417C8}");
                            FileDialogHelper.RestoreState(saveFileDialog, guid);
                            if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                            {
                                break;
                            }
                            try
                            {
                                // Any failure while creating or writing the file is reported here
                                // and does not reach the outer catch.
                                using (AuthFileStream authFileStream = AuthFile.Create(saveFileDialog.FileName))
                                {
                                    StringBuilder stringBuilder = new StringBuilder();
                                    _model.Export(stringBuilder, ";", true);
                                    using (StreamWriter streamWriter = new StreamWriter(authFileStream))
                                    {
                                        streamWriter.Write(stringBuilder);
                                        streamWriter.Flush();
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                APEnvironment.MessageService.Error( exception.Message, Common.STATIC_ANALYSIS_MESSAGE_KEY );
                            }
                            break;
                        case "print":
                            _model.Print();
                            break;
                        case "configure":
                            ConfigureMetricsDialog frm = new ConfigureMetricsDialog();

                            if ( frm.ShowDialog( this ) != DialogResult.OK )
                            {
                                break;
                            }

                            // After OK the settings are saved, the stored results are checked
                            // against the new limits, and the table is rebuilt so the red cells
                            // match.
                            frm.SaveSettings();
                            this.CheckLimits();
                            this.Refill();
                            break;

                        case "kiviat":

                            KiviatDiagram kvForm = new KiviatDiagram( lstMetricsWithLimit, lstMetricColumnsWithLimit, lstSelectedNodes );
                            kvForm.ShowDialog();

                            break;

                        case "openpou":

                            MetricsResultNode node = lstSelectedNodes[0];
                            int projectHandle = Common.PrimaryProjectHandle;

                            // Library POUs are opened in their library's project when it can be
                            // found; otherwise the primary project handle is used.
                            if ( Common.IsLibrarySignature( node.Signature ) )
                            {
                                IProject prj = Common.GetProjectByLibraryId( node.Signature.LibraryPath );

                                if ( prj != null )
                                {
                                    projectHandle = prj.Handle;
                                }
                            }

                            Guid id = node.Signature.ObjectGuid;

                            // The editor opens only if the object exists in that project;
                            // otherwise nothing happens.
                            if ( APEnvironment.ObjectMgr.ExistsObject( projectHandle, id ) )
                            {
                                IMetaObjectStub metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub( projectHandle, id );

                                Type typeOfObject = metaObjectStub.ObjectType;

                                Type[] containedEmbeddedTypes = metaObjectStub.EmbeddedObjectTypes;

                                Guid viewFactoryGuid = APEnvironment.Engine.Frame.ViewFactoryManager.GetDefaultEditorViewFactory( typeOfObject, containedEmbeddedTypes );

                                APEnvironment.Engine.Frame.OpenEditorView( metaObjectStub, viewFactoryGuid, null );
                            }

                            break;
                    }
                }
                // The finally block still runs on this return and resets the reentrancy flag.
                return;
            }
            catch ( Exception exception )
            {
                APEnvironment.MessageService.Error( exception.Message, Common.STATIC_ANALYSIS_MESSAGE_KEY );
            }
            finally
            {
                _bInContextMenu = false;
            }
        }

        #endregion

        #region Refill
        /// <summary>
        /// Clears the old model and results before storing the new ones and rebuilding the table.
        /// </summary>
        public void Refill( Dictionary<ISignature, Dictionary<Guid, IMetricResult>> htMetricsResult, IScope scope )
        {
            this.Clear();

            _scope = scope;

            _htMetricsResult = htMetricsResult;

            this.Refill();
        }

        public void Refill()
        {
            // On the first fill there is no model, so no previous metric (Guid.Empty) and false
            // are passed on; later fills carry the last sorted metric and the inverse of its
            // direction into the new model.
            bool bAscending = false;
            Guid oldSortedMetrix = Guid.Empty;

            if (_model != null)
            {
                oldSortedMetrix = _model.GuidLastSortedMetrix;
                bAscending = !_model.LastSortedAscending;
            }

            // A new model is built on every refill, which is why the header hook below is
            // reassigned each time.
            _model = new MetricsModel( _treeTableView, _htMetricsResult, _scope );
            _treeTableView.Model = _model;
            _model.LastSortedAscending = bAscending;

            _model.Refill( oldSortedMetrix );

            this.UpdateColumnWidths();

            _httc.AssignHeader( _treeTableView );
        }
        #endregion

        #region CheckLimits

        /// <summary>
        /// Tells each metric that its limits changed, once for every stored result of every
        /// signature; does nothing before results exist or after Clear.
        /// </summary>
        public void CheckLimits()
        {
            if ( _htMetricsResult == null )
                return;

            foreach ( ISignature sig in _htMetricsResult.Keys )
            {
                foreach ( Guid metrix in _htMetricsResult[sig].Keys )
                {
                    Common.SAM.GetMetric( metrix ).LimitChanged( _htMetricsResult[sig][metrix] );
                }
            }
        }
        #endregion

        #region Clear

        /// <summary>
        /// Keeps the model object, only cleared, so the next Refill can still read its last sort
        /// state; the results are dropped.
        /// </summary>
        public void Clear()
        {
            if (_model != null)
            {
                _model.Clear();
            }
            _htMetricsResult = null;
        }

        #endregion

        #region UpdateColumnWidths

        /// <summary>
        /// Gives the first column the even share of the width minus 25, or 200 pixels when that
        /// share is smaller, and splits the rest among the other columns with a minimum of 42. For
        /// a width of 625 and 4 columns the share is 150, so column 0 gets 200 and the others (625
        /// - 25 - 200) / 3 = 133; with a width of 300 and 6 columns the others would get 15 and are
        /// raised to 42.
        /// </summary>
        private void UpdateColumnWidths()
        {
            if ( _model == null )
            {
                return;
            }

            if ( _model.ColumnCount == 0 )
            {
                return;
            }

            _treeTableView.SuspendLayout();

            try
            {
                // The divisor is never zero here because the model has at least one column at this
                // point.
                int iColumnWidth = (_treeTableView.Width - 25) / _treeTableView.Columns.Count;
                int iExtColumnWidth = iColumnWidth;

                if ( iExtColumnWidth < 200 && _treeTableView.Columns.Count > 1 )
                {
                    iColumnWidth = (_treeTableView.Width - 25 - 200) / (_treeTableView.Columns.Count - 1);
                    iExtColumnWidth = 200;
                }

                if ( iColumnWidth < 42 )
                {
                    iColumnWidth = 42;
                }

                for ( int i = 0; i < _model.ColumnCount; i++ )
                {
                    if ( i == 0 )
                    {
                        _treeTableView.Columns[i].Width = iExtColumnWidth;
                    }
                    else
                    {
                        _treeTableView.Columns[i].Width = iColumnWidth;
                    }
                }
            }
            finally
            {
                _treeTableView.ResumeLayout();
            }

        }
        #endregion

        #region SelectedNode

        /// <summary>
        /// The model node of the first selected row, or null when nothing is selected.
        /// </summary>
        private MetricsResultNode SelectedNode
        {
            get
            {
                if ( _treeTableView.SelectedNodes.Count > 0 )
                {
                    TreeTableViewNode node = _treeTableView.SelectedNodes[0];
                    return _treeTableView.GetModelNode( node ) as MetricsResultNode;
                }

                return null;
            }
        }
        #endregion

        #region PutTextIntoClipboard
        /// <summary>
        /// Tries up to five times to put the text on the clipboard, keeping it there after the
        /// application exits. If the clipboard is busy, it stops when the text is already there and
        /// otherwise waits 100 ms before the next try; after five failures it gives up without an
        /// error.
        /// </summary>
        private void PutTextIntoClipboard(string stText)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetDataObject(stText, true);
                    break;
                }
                catch (ExternalException)
                {
                    //If the text is in the Clipboard then nothing should go wrong.
                    try
                    {
                        IDataObject iData = Clipboard.GetDataObject();
                        if ((null != iData) &&
                            (iData.GetDataPresent(DataFormats.StringFormat)) &&
                            ((iData.GetData(DataFormats.StringFormat) as string) == stText))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        //just go through the retry cycle another time
                    }
                    // Reached only when the set failed and the clipboard does not already hold the
                    // text.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        #endregion

        #region Component Designer generated code
        private System.ComponentModel.IContainer components;
        private PELTELOR.ElreVia.Controls.Controls.TreeTableView _treeTableView;

        /// <summary>
        /// Disposes the designer's component container along with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the table; MultiSelect allows several rows to be selected, which the
        /// Kiviat diagram relies on, and clickable headers raise the column click used for sorting.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StandardMetricsView));
            this._treeTableView = new PELTELOR.ElreVia.Controls.Controls.TreeTableView();
            this.SuspendLayout();
            // 
            // _treeTableView
            // 
            this._treeTableView.BackColor = System.Drawing.SystemColors.Window;
            this._treeTableView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this._treeTableView, "_treeTableView");
            this._treeTableView.DoNotShrinkColumnsAutomatically = true;
            this._treeTableView.ForceFocusOnClick = false;
            this._treeTableView.GridLines = true;
            this._treeTableView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Clickable;
            this._treeTableView.HideSelection = true;
            this._treeTableView.ImmediateEdit = false;
            this._treeTableView.Indent = 20;
            this._treeTableView.KeepColumnWidthsAdjusted = false;
            this._treeTableView.Model = null;
            this._treeTableView.MultiSelect = true;
            this._treeTableView.Name = "_treeTableView";
            this._treeTableView.NoSearchStrings = false;
            this._treeTableView.OpenEditOnDblClk = false;
            this._treeTableView.ReadOnly = false;
            this._treeTableView.Scrollable = true;
            this._treeTableView.ShowLines = false;
            this._treeTableView.ShowPlusMinus = true;
            this._treeTableView.ShowRootLines = true;
            this._treeTableView.ToggleOnDblClk = false;
            // 
            // StandardMetricsView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this._treeTableView);
            resources.ApplyResources(this, "$this");
            this.Name = "StandardMetricsView";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
