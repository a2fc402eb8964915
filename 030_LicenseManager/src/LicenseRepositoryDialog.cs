/*
 * Provides a form listing the tickets stored in the license repository, where the user can add a
 * typed ticket or remove the selected one. In Select mode, choosing a ticket fetches its
 * activatable licenses through CodeMeterWebCommunicationManager into a checked list. Initialize
 * must be called before the user clicks anything, because the buttons use _repository. Every add
 * or remove runs through Change, which reports failures and then reloads the tickets.
 * SelectedLicenses reads the outcome, matching check marks to _ticketLicenses by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.CodeMeter;
using PELTELOR.ElreVia.LicenseManagement;

namespace LicenseManager
{
    /// <summary>
    /// Select is the enum's only member, and ReadLicenses loads licenses only in that mode.
    /// </summary>
    internal enum LicenseRepositoryMode { Select }

    /// <summary>
    /// Lists the stored tickets; a ticket can be added or removed. In Select mode the open licences of
    /// the chosen ticket are read from the licence server and the checked ones are the result.
    /// </summary>
    internal class LicenseRepositoryDialog : Form
    {
        readonly LicenseRepositoryMode _mode;
        readonly ListBox _lbTickets = new ListBox { Dock = DockStyle.Fill };
        readonly CheckedListBox _clbLicenses = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        readonly TextBox _tbTicket = new TextBox { Dock = DockStyle.Top };
        ILicenseRepository _repository;
        /// <summary>
        /// Kept in the same order as the _clbLicenses items, so index i in both refers to the same
        /// license; SelectedLicenses relies on this.
        /// </summary>
        IList<ITicketLicense> _ticketLicenses = new List<ITicketLicense>();

        internal LicenseRepositoryDialog(LicenseRepositoryMode mode)
        {
            _mode = mode;
            Text = "License Repository";
            Width = 640;
            Height = 400;
            var btnAdd = new Button { Text = "Add", Dock = DockStyle.Top };
            var btnRemove = new Button { Text = "Remove", Dock = DockStyle.Bottom };
            var left = new Panel { Dock = DockStyle.Left, Width = 260 };
            left.Controls.AddRange(new Control[] { _lbTickets, btnAdd, _tbTicket, btnRemove });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.AddRange(new Control[] { btnCancel, btnOk });
            // WinForms docks controls in reverse order of adding, so the fill control is added
            // first. The left panel and button bar then claim their space, and it fills what
            // remains.
            Controls.AddRange(new Control[] { _clbLicenses, left, buttons });
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // The typed ticket is trimmed of surrounding whitespace, and AddTicket's boolean
            // result tells Change whether the write succeeded.
            btnAdd.Click += (s, e) => Change(() => _repository.AddTicket(_tbTicket.Text.Trim()));
            // With nothing selected the lambda returns true, so no error is shown, but the ticket
            // list is still reloaded.
            btnRemove.Click += (s, e) => Change(() => _lbTickets.SelectedItem == null || _repository.RemoveTicket((string)_lbTickets.SelectedItem));
            _lbTickets.SelectedIndexChanged += (s, e) => ReadLicenses();
        }

        internal void Initialize()
        {
            // Until this runs _repository is null, and the Add and Remove handlers would throw.
            _repository = APEnvironment.CreateLicenseRepository();
            _lbTickets.Items.AddRange(_repository.Tickets.ToArray<object>());
        }

        void Change(Func<bool> change)
        {
            try
            {
                // A false result is reported as a write failure, and exceptions are reported with
                // their message. Either way the ticket list is reloaded below.
                if (!change())
                    APEnvironment.MessageService.Error("The license repository could not be written.", "LicenseRepositoryNotWritten");
            }
            catch (Exception ex)
            {
                APEnvironment.MessageService.Error(ex.Message, "LicenseRepositoryChange");
            }
            // Reloading from the repository makes the list show what is actually stored, even
            // after a failed change.
            _lbTickets.Items.Clear();
            _lbTickets.Items.AddRange(_repository.Tickets.ToArray<object>());
        }

        void ReadLicenses()
        {
            // Cleared first, so a skipped or failed read leaves no licenses from the previous
            // ticket.
            _clbLicenses.Items.Clear();
            _ticketLicenses = new List<ITicketLicense>();
            if (_mode != LicenseRepositoryMode.Select || _lbTickets.SelectedItem == null)
                return;
            try
            {
                // Only licenses that can be activated are kept, and each is added checked by
                // default.
                _ticketLicenses = CodeMeterWebCommunicationManager.GetTicketInformation((string)_lbTickets.SelectedItem).TicketLicenses.Where(tl => tl.CanBeActivated).ToList();
                foreach (var tl in _ticketLicenses)
                    _clbLicenses.Items.Add(tl.Name, true);
            }
            catch (Exception ex)
            {
                // A request that throws leaves _ticketLicenses as the empty list set above.
                APEnvironment.MessageService.Error(ex.Message, "LicenseRepositoryTicketInformation");
            }
        }

        /// <summary>The chosen ticket with its checked and unchecked open licences; null when no ticket is chosen.</summary>
        internal ILicenseRepositoryResult SelectedLicenses
        {
            get
            {
                if (_lbTickets.SelectedItem == null)
                    return null;
                // The element index reads the check mark of the item at the same position in
                // _clbLicenses.
                var selected = _ticketLicenses.Where((tl, i) => _clbLicenses.GetItemChecked(i)).ToList();
                // Unchecked licenses form the second list. Firm codes are gathered from the
                // checked licenses only and deduplicated: checked A with firm codes 10 and 20 and
                // B with 20 give [10, 20]. The last flag is true when any open license of the
                // ticket has an extended identification.
                return new LicenseRespositoryResult((string)_lbTickets.SelectedItem,
                    selected.Select(tl => tl.TicketLicenseId).ToList(),
                    _ticketLicenses.Except(selected).Select(tl => tl.TicketLicenseId).ToList(),
                    selected.SelectMany(tl => tl.LicensingSystems).Select(ls => ls.FirmCode).Distinct().ToList(),
                    _ticketLicenses.Any(tl => tl.TicketIdentificationExt != null));
            }
        }
    }
}
