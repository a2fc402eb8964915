// Stand-in for the IDE host framework: the wizard dialog, its wizard control and the wizard pages.
// The control shows the selected page with a picture on the left and the wizard buttons below.
// Next and Back move one page unless the dialog cancels the move; Cancel closes the dialog.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.ControlsContrib.Controls;

namespace PELTELOR.ElreVia.ControlsContrib.Controls
{
    public class WizardPage : Panel
    {
        public bool FullPage { get; set; }
        public bool Selected { get; set; }
    }

    public class WizardControl : UserControl
    {
        public enum Status { ENABLED, DISABLED }

        public class WizardPageCollection : Collection<WizardPage>
        {
            readonly WizardControl _owner;
            internal WizardPageCollection(WizardControl owner) { _owner = owner; }
            public void AddRange(WizardPage[] pages) { foreach (var p in pages) Add(p); }
            protected override void InsertItem(int index, WizardPage item)
            {
                base.InsertItem(index, item);
                item.Dock = DockStyle.Fill;
                _owner._pagePanel.Controls.Add(item);
                _owner.ShowSelectedPage();
            }
        }

        readonly Panel _pagePanel = new Panel { Dock = DockStyle.Fill };
        readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Left, Width = 0, SizeMode = PictureBoxSizeMode.AutoSize };
        readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36, Padding = new Padding(4) };
        readonly Button _cancel = new Button { Text = "Cancel" }, _finish = new Button { Text = "Finish" }, _next = new Button { Text = "Next >" },
            _back = new Button { Text = "< Back" }, _help = new Button { Text = "Help" }, _close = new Button { Text = "Close" }, _update = new Button { Text = "Update" };
        int _nSelectedIndex = -1;

        public WizardControl()
        {
            WizardPages = new WizardPageCollection(this);
            _buttons.Controls.AddRange(new Control[] { _cancel, _close, _finish, _next, _back, _update, _help });
            Controls.Add(_pagePanel);
            Controls.Add(_picture);
            Controls.Add(_buttons);
            _next.Click += (s, e) => Navigate(NextClick, +1);
            _back.Click += (s, e) => Navigate(BackClick, -1);
            _finish.Click += (s, e) => FinishClick?.Invoke(this, EventArgs.Empty);
            _cancel.Click += (s, e) => { var form = FindForm(); if (form != null) form.DialogResult = DialogResult.Cancel; };
            _close.Click += (s, e) => { var form = FindForm(); if (form != null) form.DialogResult = DialogResult.OK; };
        }

        public event CancelEventHandler NextClick, BackClick;
        public event EventHandler FinishClick;
        public event EventHandler WizardPageEnter;

        public WizardPageCollection WizardPages { get; }

        public Image Picture
        {
            get { return _picture.Image; }
            set { _picture.Image = value; _picture.Width = value?.Width ?? 0; }
        }

        public int SelectedIndex
        {
            get { return _nSelectedIndex; }
            set
            {
                if (_nSelectedIndex == value) return;
                _nSelectedIndex = value;
                ShowSelectedPage();
                // Pages are entered once the control is shown, not while the dialog is being built.
                if (IsHandleCreated && value >= 0 && value < WizardPages.Count)
                    WizardPageEnter?.Invoke(this, EventArgs.Empty);
            }
        }

        public Status EnableBackButton { set { _back.Enabled = value == Status.ENABLED; } }
        public Status EnableNextButton { set { _next.Enabled = value == Status.ENABLED; } }
        public Status EnableFinishButton { set { _finish.Enabled = value == Status.ENABLED; } }
        public Status EnableCancelButton { set { _cancel.Enabled = value == Status.ENABLED; } }
        public Status EnableHelpButton { set { _help.Visible = value == Status.ENABLED; } }
        public Status EnableCloseButton { set { _close.Visible = value == Status.ENABLED; } }
        public Status EnableUpdateButton { set { _update.Visible = value == Status.ENABLED; } }

        void ShowSelectedPage()
        {
            for (int i = 0; i < WizardPages.Count; i++)
                WizardPages[i].Visible = WizardPages[i].Selected = i == _nSelectedIndex;
        }

        void Navigate(CancelEventHandler handler, int nStep)
        {
            var e = new CancelEventArgs();
            handler?.Invoke(this, e);
            if (!e.Cancel && _nSelectedIndex + nStep >= 0 && _nSelectedIndex + nStep < WizardPages.Count)
                SelectedIndex = _nSelectedIndex + nStep;
        }
    }
}

namespace PELTELOR.ElreVia.ControlsContrib.Forms
{
    public class WizardDialog : Form
    {
        protected WizardControl wizardControl;

        public WizardDialog()
        {
            wizardControl = new WizardControl { Dock = DockStyle.Fill };
            Controls.Add(wizardControl);
            wizardControl.NextClick += OnNextClick;
            wizardControl.BackClick += OnBackClick;
            wizardControl.FinishClick += OnFinishClick;
            wizardControl.WizardPageEnter += (s, e) => OnWizardPageEnter(wizardControl.WizardPages[wizardControl.SelectedIndex], wizardControl);
        }

        protected virtual void OnNextClick(object sender, CancelEventArgs e) { }
        protected virtual void OnBackClick(object sender, CancelEventArgs e) { }
        protected virtual void OnFinishClick(object sender, EventArgs e) { }
        protected virtual void OnWizardPageEnter(WizardPage wp, WizardControl wc) { }
    }
}
