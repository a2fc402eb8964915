/*
 * Drives a license wizard with three jobs, chosen by radio button: online ticket activation into a
 * selected container, creating a request (context) file for a vendor firm code, or installing an
 * update file. Initialize supplies the containers with their licenses, a default server, default
 * firm codes and a context, and must run before the form loads. OnLoad fills the server, vendor
 * and container combo boxes from that data. Navigation is handled here rather than by the base
 * wizard: OnNextClick and OnBackClick cancel the base move, and UpdatePageSequence recomputes the
 * visible page list, the neighbour pages and the button states each time. During activation, state
 * gathered from the ticket query (_licenseToId, _ticketInformation, _allLicenseActivationContexts,
 * _bMixedTicket) is reused when the license selection page is confirmed.
 */
namespace LicenseManager
{
	using PELTELOR.ElreVia.ControlsContrib.Controls;
	using PELTELOR.ElreVia.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Forms;

	// STSUB_DOKU: AssociatedOnlineHelpTopic
	[PELTELOR.ElreVia.Core.OnlineHelp.AssociatedOnlineHelpTopicAttribute( "elrevia.chm::/_cds_installing_license.htm" )]
	public class UpdateLicensesWizardDialog : PELTELOR.ElreVia.ControlsContrib.Forms.WizardDialog
	{
		/// <summary>
		/// Containers mapped to the licenses they hold. It is the source for the server, vendor and
		/// container lists, and for the firm codes returned by AvailableFirmCodes.
		/// </summary>
		private IDictionary<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer, IEnumerable<PELTELOR.ElreVia.LicenseManagement.ILicenseInfo>> _containerToLicenses;
		/// <summary>
		/// Target of every activation, request and install call. It is set by whichever container
		/// combo box last changed its selection, and is null when that combo box has no selection.
		/// </summary>
		private PELTELOR.ElreVia.LicenseManagement.ILicenseContainer _container;
		/// <summary>
		/// Neighbour pages computed by UpdatePageSequence from the visible page list. The Back and
		/// Next handlers navigate to them explicitly.
		/// </summary>
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _previousPage;
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _nextPage;
		private IEnumerable<uint> _defaultFirmcodes;
		/// <summary>
		/// Maps a ticket license name to its ticket license ID, for activatable licenses only. When
		/// two licenses share a name, the ID seen last wins. A count above one adds the selection
		/// page to the activation sequence.
		/// </summary>
		private PELTELOR.ElreVia.Utilities.LDictionary<string, int> _licenseToId;
		/// <summary>
		/// While true, OnLvLicensesItemChecked skips recomputing the page sequence. It is set while
		/// the list view is refilled and while the page index changes.
		/// </summary>
		private bool _bDuringRefill;
		/// <summary>
		/// Result picked from the license repository service. When set, the activation page
		/// activates from it directly and the selection page is never shown.
		/// </summary>
		private PELTELOR.ElreVia.LicenseManagement.ILicenseRepositoryResult _repositoryResult;
		/// <summary>
		/// Activation contexts built per firm code from the ticket's licensing systems. The same
		/// context can be added more than once, so callers apply Distinct before use.
		/// </summary>
		private PELTELOR.ElreVia.Utilities.LList<PELTELOR.ElreVia.LicenseManagement.ILicenseActivationContext> _allLicenseActivationContexts;
		/// <summary>
		/// Set when any activatable ticket license carries an extended ticket identification. The
		/// selection page then activates by unselected IDs instead of selected ones.
		/// </summary>
		private bool _bMixedTicket;
		private bool _bOpenLicensesAvailable;
		private PELTELOR.ElreVia.LicenseManagement.ILicenseContext _context;
		private PELTELOR.ElreVia.CodeMeter.ITicketInformation _ticketInformation;
		/// <summary>
		/// Ensures PreSelectContainer initializes the web communication manager only on its first
		/// valid ticket.
		/// </summary>
		private bool _communicationManagerInitialized;
		private System.ComponentModel.IContainer components;
		private string _stDefaultLicenseServer = string.Empty;
		private string _stUrl = string.Empty;

		/// <summary>
		/// Builds the designer controls. The dialog has no data until Initialize is called.
		/// </summary>
		public UpdateLicensesWizardDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Stores the inputs for OnLoad and the activation logic. A null containerToLicenses
		/// throws; a null or empty server keeps the empty default; context is read later by
		/// TryToPickSingleFirmCodeToUse without a null check.
		/// </summary>
		public void Initialize( IDictionary<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer, IEnumerable<PELTELOR.ElreVia.LicenseManagement.ILicenseInfo>> containerToLicenses, string stDefaultLicenseServer, IEnumerable<uint> defaultFirmCodes, PELTELOR.ElreVia.LicenseManagement.ILicenseContext context )
		{
			_containerToLicenses = containerToLicenses ?? throw new ArgumentNullException( "containerToLicenses" );
			if ( !string.IsNullOrEmpty( stDefaultLicenseServer ) )
			{
				_stDefaultLicenseServer = stDefaultLicenseServer;
			}
			_defaultFirmcodes = defaultFirmCodes;

			_context = context;
		}

		protected override void OnLoad( System.EventArgs e )
		{
			base.OnLoad( e );
			// The initial call selects the first visible page. This overrides the designer's
			// SelectedIndex of 1, so the wizard opens on the what-to-do page.
			this.UpdatePageSequence(true);
			this.OnWizardPageEnter( wizardControl.WizardPages[ wizardControl.SelectedIndex ], wizardControl );

			this.Activate();

			// Keeps the first activation URL found per company and ignores licenses without a URL.
			// For example, two licenses of one company with URLs u1 then u2 give a single entry
			// pointing to u1.
			Dictionary<string, string> licenseServers = new Dictionary<string, string>();
			if ( _containerToLicenses != null )
			{
				foreach ( IEnumerable<PELTELOR.ElreVia.LicenseManagement.ILicenseInfo> licenses in _containerToLicenses.Values )
				{
					foreach ( PELTELOR.ElreVia.LicenseManagement.ILicenseInfo license in licenses )
					{
						if ( !licenseServers.ContainsKey( license.Company ) && !string.IsNullOrEmpty( license.ActivationUrl ) )
						{
							licenseServers[ license.Company ] = license.ActivationUrl;
						}
					}
				}
			}

			// The configured default server is offered only when no license supplied an activation
			// URL.
			if ( licenseServers.Count == 0 && !string.IsNullOrEmpty( _stDefaultLicenseServer ) )
			{
				licenseServers[ "Default" ] = _stDefaultLicenseServer;
			}

			foreach ( KeyValuePair<string, string> kvp in licenseServers )
			{
				_licenseServerComboBox.Items.Add( new LicenseServer( kvp.Key, kvp.Value ) );
			}
			if ( _licenseServerComboBox.Items.Count > 0 )
			{
				// The combo box is sorted, so index 0 is the alphabetically first company, not the
				// first one found.
				_licenseServerComboBox.SelectedIndex = 0;
			}

			// One vendor per company, taking the firm code and activation mail of the first
			// license seen for that company.
			Dictionary<string, KeyValuePair<uint, string>> vendors = new Dictionary<string, KeyValuePair<uint, string>>();
			if ( _containerToLicenses != null )
			{
				foreach ( IEnumerable<PELTELOR.ElreVia.LicenseManagement.ILicenseInfo> licenses in _containerToLicenses.Values )
				{
					foreach ( PELTELOR.ElreVia.LicenseManagement.ILicenseInfo license in licenses )
					{
						if ( !vendors.ContainsKey( license.Company ) )
						{
							vendors[ license.Company ] = new KeyValuePair<uint, string>( license.FirmCode, license.ActivationMail );
						}
					}
				}
			}
			foreach ( KeyValuePair<string, KeyValuePair<uint, string>> kvp in vendors )
			{
				_vendorComboBox.Items.Add( new SoftwareVendor( kvp.Key, kvp.Value.Key, kvp.Value.Value ) );
			}
			if ( _vendorComboBox.Items.Count > 0 )
			{
				_vendorComboBox.SelectedIndex = 0;
			}

			if ( _containerToLicenses != null )
			{
				// Fill containers to comboboxes
				foreach ( PELTELOR.ElreVia.LicenseManagement.ILicenseContainer container in System.Linq.Enumerable.Where<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer>( _containerToLicenses.Keys,
					delegate( PELTELOR.ElreVia.LicenseManagement.ILicenseContainer container )
					{
						// Containers that cannot update licenses are left out of all three combo
						// boxes.
						return container.CanUpdateLicenses;
					} ) )
				{
					// The same item object is shared by the three combo boxes on the activation,
					// request and installation pages.
					ContainerItem item = new ContainerItem( container );
					this._cbContainer.Items.Add( item );
					this._cbContainer2.Items.Add( item );
					this._cbContainer3.Items.Add( item );
				}
			}
		}

		/// <summary>
		/// Accepts exactly 29 characters: five groups of five letters or digits, with dashes at
		/// indexes 5, 11, 17 and 23. For example, "ABCDE-12345-FGHIJ-67890-KLMNO" passes, while the
		/// same text without dashes fails the length test.
		/// </summary>
		private bool IsValidTicket( string stTicketId )
		{
			return stTicketId.Length == 29 && System.Char.IsLetterOrDigit( stTicketId[ 0 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 1 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 2 ] ) &&
				System.Char.IsLetterOrDigit( stTicketId[ 3 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 4 ] ) && stTicketId[ 5 ] == '-' && System.Char.IsLetterOrDigit( stTicketId[ 6 ] ) &&
				System.Char.IsLetterOrDigit( stTicketId[ 7 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 8 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 9 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 10 ] ) && stTicketId[ 11 ] == '-' &&
				System.Char.IsLetterOrDigit( stTicketId[ 12 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 13 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 14 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 15 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 16 ] ) && stTicketId[ 17 ] == '-' &&
				System.Char.IsLetterOrDigit( stTicketId[ 18 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 19 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 20 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 21 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 22 ] ) && stTicketId[ 23 ] == '-' &&
				System.Char.IsLetterOrDigit( stTicketId[ 24 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 25 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 26 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 27 ] ) && System.Char.IsLetterOrDigit( stTicketId[ 28 ] );
		}

		/// <summary>
		/// Handles Next for every page itself. Validation failures return early, and because Cancel
		/// stays true the wizard stays on the current page. On success the sequence is recomputed
		/// and _nextPage is selected.
		/// </summary>
		protected override void OnNextClick( object sender, System.ComponentModel.CancelEventArgs e )
		{
			e.Cancel = true; // Cancels moving towards the next wizard page
			string stErrorMessage = string.Empty;

			PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage wp = GetSelectedPage();
			// The next page follows the choice made on this page, so it is computed before it is tested.
			this.UpdatePageSequence(false);

			if ( wp == _activationPage )
			{
				_bMixedTicket = false;
				// Each Next on the activation page starts from a fresh context list and clears the
				// mixed-ticket flag, so a retry does not mix in results from an earlier ticket.
				_allLicenseActivationContexts = new PELTELOR.ElreVia.Utilities.LList<PELTELOR.ElreVia.LicenseManagement.ILicenseActivationContext>();

				// Activation with online ticket activation license server
				string stTicketId = _ticketIdTextBox.Text;
				if ( !this.IsValidTicket( stTicketId ) )
				{
					APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.InvalidTicketId, "InvalidTicketId" );
					_ticketIdTextBox.Focus();
					return;
				}

				if ( null == _cbContainer.SelectedItem )
				{
					APEnvironment.MessageService.Error( Strings.NoContainerSelected, "NoContainer" );
					_cbContainer.Focus();
					return;
				}

				// On a missing or malformed URL this shows an error and returns an empty string;
				// the code below continues with that value.
				string stLicenseServerUrl = this.ValidateUrl();

				try
				{
					// The URL is stored so the selection page can later activate against the same
					// server used for the ticket query.
					_stUrl = stLicenseServerUrl;

					// Switching between CM IP SW and remote modes is not supported at the moment, so CM API is initialized for remote web server exclusively
					PELTELOR.ElreVia.CodeMeter.CodeMeterWebCommunicationManager.Initialize( _stUrl, LicenseHelper.GetTemporaryAbsoluteFilename );

					// Rebuilds the name-to-ID map and clears the list, because the map's count
					// decides below whether the selection page joins the sequence.
					_licenseToId = new PELTELOR.ElreVia.Utilities.LDictionary<string, int>();
					_lvLicenses.Items.Clear();
					this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

					// Determine total number of licenses and already activated licenses
					Dictionary<string, int> totalLicenses = new Dictionary<string, int>();
					Dictionary<string, int> alreadyActivatedLicenses = new Dictionary<string, int>();
					string stExtTicketIDs = "";
					_ticketInformation = PELTELOR.ElreVia.CodeMeter.CodeMeterWebCommunicationManager.GetTicketInformation( stTicketId );
					// When no information comes back or the ticket is temporarily blocked, nothing
					// is counted, the map stays empty, and the sequence stays without the
					// selection page.
					if ( ( null != _ticketInformation ) && ( false == _ticketInformation.TempBlocked ) )
					{
						foreach ( PELTELOR.ElreVia.CodeMeter.ITicketLicense tl in _ticketInformation.TicketLicenses )
						{
							string stTicketLicenseName = tl.Name;

							// Calculate total number of licenses...
							int iNbr;
							// Counts every ticket license per name, activatable or not. For
							// example, names A, A, B give A=2 and B=1.
							if ( totalLicenses.ContainsKey( stTicketLicenseName ) )
							{
								iNbr = totalLicenses[ stTicketLicenseName ];
								iNbr++;
								totalLicenses[ stTicketLicenseName ] = iNbr;
							}
							else
							{
								totalLicenses.Add( stTicketLicenseName, 1 );
							}

							// A ticket license that carries its own URL overrides the chosen
							// server for the contexts built from it.
							string stOpenUrl = stLicenseServerUrl;
							if ( tl.Url != null )
							{
								stOpenUrl = tl.Url;
							}

							// ... and the already activated ones
							if ( true == tl.CanBeActivated )
							{
								if ( null == tl.TicketIdentificationExt )
								{
									// Add only standard tickets, no licenses that belong to peers of the mixed ticket
									stExtTicketIDs = stExtTicketIDs + tl.TicketLicenseId.ToString() + ";";
								}

								// Remember the association between license name and CM license ID for activation
								_licenseToId[ stTicketLicenseName ] = tl.TicketLicenseId;

								foreach ( PELTELOR.ElreVia.CodeMeter.ILicensingSystem licensingSystem in tl.LicensingSystems )
								{
									// Reuses an existing context for the same firm code and ticket
									// ID, so each vendor collects its license IDs in one context.
									LicenseActivationContext activationContext = System.Linq.Enumerable.FirstOrDefault( _allLicenseActivationContexts,
									delegate( PELTELOR.ElreVia.LicenseManagement.ILicenseActivationContext p )
									{
										return p.FirmCode == licensingSystem.FirmCode && p.TicketId == stTicketId;
									} ) as LicenseActivationContext;

									if ( null == activationContext )
									{
										// We assume a license activation context for every vendor. Nevertheless, a vendor can have several license
										// activation schemes. In the license server ticket scenario (including peers of mixed ticket), there is an additional parameter
										// defining the requested activation scheme (affects selection of context string in the activation UI).
										// So, we support a single activation scheme per vendor license only in case we cannot determine which scheme is the right one

										if ( licensingSystem.ActivationSchemes.Count == 1 )
										{
											// There is exactly one available activation scheme, so we do not need the additional paramter
											if ( null != tl.TicketIdentificationExt )
											{
												activationContext = new LicenseActivationContext( stOpenUrl, tl.TicketIdentificationExt, licensingSystem.FirmCode, licensingSystem.ActivationSchemes[ 0 ].CmActId );
											}
											else
											{
												activationContext = new LicenseActivationContext( stOpenUrl, stTicketId, licensingSystem.FirmCode, licensingSystem.ActivationSchemes[ 0 ].CmActId );
											}
										}
										else
										{
											if ( null != tl.TicketIdentificationExt )
											{
												activationContext = new LicenseActivationContext( stOpenUrl, tl.TicketIdentificationExt, licensingSystem.FirmCode, string.Empty );
											}
											else
											{
												activationContext = new LicenseActivationContext( stOpenUrl, stTicketId, licensingSystem.FirmCode, string.Empty );
											}
										}
									}

									if ( null != tl.TicketIdentificationExt )
									{
										// The extended identification is split at '|': the first
										// part replaces the context's ticket ID and the second
										// part is parsed as the peer's license ID. A non-numeric
										// second part throws, and the outer catch reports it.
										string[] stSplit = tl.TicketIdentificationExt.Split( '|' );
										if ( System.Linq.Enumerable.Count<string>( stSplit ) > 1 )
										{
											int iIdOfPeer = int.Parse( stSplit[ 1 ] );
											if ( null == activationContext.LicenseIds )
											{
												activationContext.InternalList = new LList<int> { iIdOfPeer };
											}
											else if ( !System.Linq.Enumerable.Contains( activationContext.LicenseIds, iIdOfPeer ) )
											{
												activationContext.InternalList.Add( iIdOfPeer );
											}
										}

										activationContext.TicketId = stSplit[ 0 ];
										_bMixedTicket = true;
									}
									else
									{
										if ( null == activationContext.LicenseIds )
										{
											activationContext.InternalList = new LList<int> { tl.TicketLicenseId };
										}
										else if ( !System.Linq.Enumerable.Contains( activationContext.LicenseIds, tl.TicketLicenseId ) )
										{
											activationContext.InternalList.Add( tl.TicketLicenseId );
										}
									}

									if ( null != activationContext )
									{
										_allLicenseActivationContexts.Add( activationContext );
									}
								}

								// Activatable licenses skip the counter below, so the "already
								// activated" count holds only licenses that cannot be activated.
								continue;
							}

							if ( alreadyActivatedLicenses.ContainsKey( stTicketLicenseName ) )
							{
								iNbr = alreadyActivatedLicenses[ stTicketLicenseName ];
								iNbr++;
								alreadyActivatedLicenses[ stTicketLicenseName ] = iNbr;
							}
							else
							{
								alreadyActivatedLicenses.Add( stTicketLicenseName, 1 );
							}
						}

						// With a single distinct license name, activation runs immediately without
						// the selection page. Any failure returns before navigation, leaving the
						// user on the activation page.
						if ( 1 == totalLicenses.Count )
						{
							// When activating the last already allocated license of a subscription, it is not correct anymore to just activate
							// all remaining non-activated firm codes. In this case, the one license ID, that very last, non-activated one has to be determined.
							// In all other cases, e.g. a new subscription has been allocated it is allowed to activate all
							// include license IDs for a previously activated firm code.
							IList<int> licIds = this.GetRelevantLicenseIdForSubscriptionRenewal( _ticketInformation.TicketLicenses, totalLicenses, _licenseToId );
							HashSet<uint> availableFirmCodes = this.AvailableFirmCodes;
							HashSet<uint> pickedCode;
							HashSet<uint> alternativelyPickedCode;
							pickedCode = TryToPickSingleFirmCodeToUse( availableFirmCodes, _ticketInformation, out alternativelyPickedCode );
							if ( !TryToPerformActivation( stTicketId, stLicenseServerUrl, licIds, pickedCode, alternativelyPickedCode ) )
							{
								return;
							}
						}
						else
						{
							// We have to select the licenses to activate
							_bDuringRefill = true;
							foreach ( KeyValuePair<string, int> combination in totalLicenses )
							{
								ListViewItem lviLicense = new ListViewItem( combination.Key );
								int iAlreadyActivated = 0;
								int iOpen = 0;
								if ( alreadyActivatedLicenses.ContainsKey( combination.Key ) )
								{
									iAlreadyActivated = alreadyActivatedLicenses[ combination.Key ];
								}
								// Open equals total minus activated. For example, total 3 with 1
								// activated gives a row showing 2, 1, 3. Rows with nothing open
								// are left out.
								iOpen = combination.Value - iAlreadyActivated;

								if ( iOpen != 0 )
								{
									_lvLicenses.Items.Add( lviLicense );
									lviLicense.SubItems.Add( iOpen.ToString() );
									lviLicense.SubItems.Add( iAlreadyActivated.ToString() );
									lviLicense.SubItems.Add( combination.Value.ToString() );
								}
							}

							// The placeholder row keeps the list non-empty. Because the flag is
							// cleared, SetEnableNext keeps Next disabled even if the placeholder
							// is checked.
							if ( 0 == _lvLicenses.Items.Count )
							{
								_lvLicenses.Items.Add( new ListViewItem( LicenseManager.Properties.Resources.NoOpenLicenseFound ) );
								_bOpenLicensesAvailable = false;
							}
							else
							{
								_bOpenLicensesAvailable = true;
							}

							// Collapses repeated references that the per-license loop added for
							// the same context.
							_allLicenseActivationContexts = System.Linq.Enumerable.Distinct( _allLicenseActivationContexts ).ToLList();

							_bDuringRefill = false;
						}
					}
				}
				catch ( Exception ex )
				{
					this.Cursor = System.Windows.Forms.Cursors.Default;
					APEnvironment.MessageService.Error( ex.Message, "ExceptionOnOnNextClick" );
					return;
				}

				// A repository pick activates now, from the scan above, choosing the mixed or
				// standard call as the repository result reports.
				if ( null != _repositoryResult )
				{
					try
					{
						if ( _repositoryResult.MixedTicket )
						{
							// Check for selection of some licenses
							_container.ActivateMixedTicket( System.Linq.Enumerable.Distinct( _allLicenseActivationContexts ), _repositoryResult.UnselectedLicenseIds );
						}
						else
						{
							_container.Activate( _stUrl, _repositoryResult.TicketId, new HashSet<uint>( _repositoryResult.FirmCodes ), _repositoryResult.SelectedLicenseIds );
						}
					}
					catch ( Exception ex )
					{
						this.Cursor = Cursors.Default;
						stErrorMessage = ex.Message;
					}
				}

				if ( !string.IsNullOrEmpty( stErrorMessage ) )
				{
					APEnvironment.MessageService.Error( stErrorMessage, "ErrorOnOnNextClickWithActivationPage" );
				}

				this.Cursor = Cursors.Default;
			}
			else if ( wp == _selectLicensesPage )
			{
				this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
				// Check some license selection
				if ( _lvLicenses.CheckedItems.Count > 0 )
				{
					// This way is only feasible if a SINGLE ticket is supposed to be activated.
					// LS-3.2.2.2, if we deal with a given single online ticket do
					// a. first determine the ids of the selected licenses
					// b. Activate the selected ones using license activity
					if ( _bMixedTicket )
					{
						// Mixed tickets are activated by excluding what the user left unchecked.
						// Names missing from the map, such as the placeholder row, are ignored.
						List<int> allUnselectedLicenseIds = new List<int>();
						int iId;
						foreach ( ListViewItem lvi in _lvLicenses.Items )
						{
							if ( !lvi.Checked )
							{
								if ( _licenseToId.TryGetValue( lvi.Text, out iId ) )
								{
									allUnselectedLicenseIds.Add( iId );
								}
							}
						}

						try
						{
							_container.ActivateMixedTicket( System.Linq.Enumerable.Distinct( _allLicenseActivationContexts ), allUnselectedLicenseIds );
						}
						catch ( Exception ex )
						{
							stErrorMessage = ex.Message;
						}
					}
					else
					{
						// Standard tickets are activated with the IDs of the checked rows, looked
						// up by row text.
						LList<int> selectedLicenseIds = new LList<int>();
						foreach ( ListViewItem lvi in _lvLicenses.CheckedItems )
						{
							int iId;
							if ( _licenseToId.TryGetValue( lvi.Text, out iId ) )
							{
								selectedLicenseIds.Add( iId );
							}
						}

						string stTicketId = _ticketIdTextBox.Text;
						stErrorMessage = string.Empty;

						try
						{
							HashSet<uint> picked;
							picked = TryToPickSingleFirmCodeToUse( this.AvailableFirmCodes, _ticketInformation, out HashSet<uint> alternativelyPickedCode );
							// Without ticket information the picking step returns its input
							// unchanged, and a freshly built set of every available firm code is
							// used instead.
							if ( null == _ticketInformation )
							{
								// Offline case
								picked = this.AvailableFirmCodes;
							}
							_container.Activate( _stUrl, stTicketId, picked, selectedLicenseIds );
						}
						catch ( Exception ex )
						{
							stErrorMessage = ex.Message;
						}
					}

					this.Cursor = System.Windows.Forms.Cursors.Default;
					if ( !string.IsNullOrEmpty( stErrorMessage ) )
					{
						APEnvironment.MessageService.Error( stErrorMessage, "ErrorOnOnNextClickWithSelectLicensesPage" );
						_licenseServerComboBox.Focus();
						return;
					}
				}
				else
				{
					APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.SelectAtLeastOneLicense, "SelectAtLeastOneLicense" );
					_lvLicenses.Focus();
					return;
				}
			}
			else if ( _nextPage == _requestPage )
			{
				// Preselecting the first container raises SelectedIndexChanged, which sets
				// _container and fills the default request file name.
				if ( _cbContainer2.Items.Count > 0 )
				{
					_cbContainer2.SelectedIndex = 0;
				}

			}
			else if ( _nextPage == _installationPage )
			{
				if ( _cbContainer3.Items.Count > 0 )
				{
					_cbContainer3.SelectedIndex = 0;
				}

			}

			// Recomputed after the activation step because the map's count may now add the
			// selection page. For example, two license names give the sequence what-to-do,
			// activation, selection, finish, so Next goes to the selection page.
			this.UpdatePageSequence(false);
			this.SelectPage( _nextPage );
			e.Cancel = true; // Cancels moving towards the next wizard page
			// The freshly filled list has nothing checked, so this disables Next until the user
			// checks a license.
			if ( wp == _activationPage )
			{
				this.SetEnableNext();
			}
		}

		/// <summary>
		/// Uses the selected server item's URL, or the typed combo box text when no item is
		/// selected, trimmed. An error message is shown and an empty string is returned when that
		/// text is empty or cannot be parsed as a URI.
		/// </summary>
		private string ValidateUrl()
		{
			LicenseServer ls = _licenseServerComboBox.SelectedItem as LicenseServer;

			string stLicenseServerUrl;
			if ( null != ls )
			{
				stLicenseServerUrl = ls.Url;
			}
			else
			{
				stLicenseServerUrl = _licenseServerComboBox.Text;
			}

			stLicenseServerUrl = stLicenseServerUrl?.Trim();
			if ( string.IsNullOrEmpty( stLicenseServerUrl ) )
			{
				APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.LicenseServerRequired, "LicenseServerRequired" );
				_licenseServerComboBox.Focus();
				return string.Empty;
			}

			// Check license server
			try
			{
				// The Uri constructor throws for text that is not an absolute URI, such as a bare
				// host name without a scheme.
				new Uri( stLicenseServerUrl );
			}
			catch ( Exception ex )
			{
				APEnvironment.MessageService.Error( ex.Message, "ExceptionOnOnNextClickCreateUri" );
				_licenseServerComboBox.Focus();
				return string.Empty;
			}

			return stLicenseServerUrl;
		}

		/// <summary>
		/// Without an alternative code set this makes a single attempt. With one, a failing first
		/// attempt is retried with the alternative, and if that also fails the first exception is
		/// rethrown so the user sees the original cause.
		/// </summary>
		private bool TryToPerformActivation( string stTicketId, string url, IList<int> licIds, HashSet<uint> pickedCode, HashSet<uint> alternativelyPickedCode )
		{
			if ( null == alternativelyPickedCode )
			{
				return this.DoPerformActivation( stTicketId, url, licIds, pickedCode );
			}

			try
			{
				return this.DoPerformActivation( stTicketId, url, licIds, pickedCode );
			}
			catch ( Exception ex )
			{
				try
				{
					return this.DoPerformActivation( stTicketId, url, licIds, alternativelyPickedCode );
				}
				catch
				{
					// We want to display the first exception, not the following one
					throw ex;
				}
			}
		}

		/// <summary>
		/// A null ID list selects the legacy path, which reports its own errors and returns false
		/// instead of throwing.
		/// </summary>
		private bool DoPerformActivation( string stTicketId, string url, IList<int> licIds, HashSet<uint> code )
		{
			bool bSuccess;
			if ( null != licIds )
			{
				bSuccess = _container.Activate( url, stTicketId, code, licIds );
			}
			else
			{
				bSuccess = this.PerformLegacyLicenseActivation( stTicketId, url, code );
			}

			return bSuccess;
		}

		/// <summary>
		/// Returns null unless the ticket has exactly one license name and that name is
		/// activatable. In that case it returns the ID of the first ticket license with no
		/// activations, and throws when every license already has one.
		/// </summary>
		private IList<int> GetRelevantLicenseIdForSubscriptionRenewal( IList<PELTELOR.ElreVia.CodeMeter.ITicketLicense> ticketLicenses, IDictionary<string, int> totalLicenses, IDictionary<string, int> licenseToId )
		{
			IList<int> licIds = null;
			if ( ( 1 == totalLicenses.Count ) && ( licenseToId.ContainsKey( System.Linq.Enumerable.First( totalLicenses.Keys ) ) ) )
			{
				// Find the id of the only not yet activated license
				foreach ( PELTELOR.ElreVia.CodeMeter.ITicketLicense tl in ticketLicenses )
				{
					if ( ( null == tl.Activations ) || ( 0 == tl.Activations.Count ) )
					{
						licIds = new List<int> { tl.TicketLicenseId };
						break;
					}
				}

				if ( null == licIds )
				{
					// Something weird happened, because we cannot find any unactivated license
					throw new InvalidOperationException( Strings.Error_AllLicensesAlreadyActivated );
				}
			}

			return licIds;
		}

		/// <summary>
		/// Chooses the firm codes to activate, checking in fixed order: the first match returns a
		/// single-code set. When nothing matches, the given set is returned, minus 6000437 for a
		/// runtime-system target. The alternative out value is set only alongside 6000437.
		/// </summary>
		private HashSet<uint> TryToPickSingleFirmCodeToUse( HashSet<uint> codes, PELTELOR.ElreVia.CodeMeter.ITicketInformation ticketInformation, out HashSet<uint> alternativeSingleCodeToUse )
		{

			alternativeSingleCodeToUse = null;
			if ( null == ticketInformation || null == ticketInformation.TicketLicenses )
			{
				return codes;
			}

			HashSet<uint> singleCode = new HashSet<uint>();
			HashSet<uint> ticketCodes = new HashSet<uint>();

			// Only the first ticket license's licensing systems are read to build the ticket's
			// firm codes.
			foreach ( PELTELOR.ElreVia.CodeMeter.ILicensingSystem ls in ticketInformation.TicketLicenses[ 0 ].LicensingSystems )
			{
				ticketCodes.Add( ls.FirmCode );
			}
			// The check for 101597 runs only for protection-device containers; the check for
			// 6000437 runs for every container kind.
			if ( _context.Container == PELTELOR.ElreVia.LicenseManagement.LicenseContainer.PROTECTIONDEVICE )
			{
				// In context of PC containers, only desktop names shall be checked one to one
				if ( this.TicketsContentMatches( ticketCodes, codes, 101597 ) )
				{
					singleCode.Add( 101597 );
					return singleCode;
				}
			}

			// In any case we first check whether the dryrun builder can be activated,
			// in case of online step this is an evidence for an activation of the desktop name container
			if ( this.TicketsContentMatches( ticketCodes, codes, 6000437 ) )
			{
				singleCode.Add( 6000437 );
				// In case the licensing system contains a server activated light section as well as a server activated L3 system section,
				// alernatively activate the light section with the above picked code and save it in the alternativelyPickedCode
				if ( this.TicketsContentMatches( ticketCodes, codes, 5000304 ) )
				{
					alternativeSingleCodeToUse = new HashSet<uint>() { 5000304 };
				}
				return singleCode;
			}

			// Special case: in future builds after adapation on 2018-02-07 a "cheap 3s device container" containing 5000304 will be delivered.
			// In such a case the 5000304 may be detected and must not removed such as in case of a normal online containers.
			if ( _context.Container == PELTELOR.ElreVia.LicenseManagement.LicenseContainer.SOFTCONTAINER )
			{
				if ( this.TicketsContentMatches( ticketCodes, codes, 5000304 ) )
				{
					singleCode.Add( 5000304 );
					return singleCode;
				}
			}

			// Finally, based upon available licenses for PELTELOR we should avoid activation of PELTELOR base firmcode
			if ( _context.Target == PELTELOR.ElreVia.LicenseManagement.LicenseTarget.RUNTIMESYSTEM )
			{
				// This removes the code from the caller's set; AvailableFirmCodes builds a new set
				// on each read, so no stored state changes.
				if ( codes.Contains( 6000437 ) )
				{
					codes.Remove( 6000437 );
				}
			}

			// Show some error message if this is an invalid container to ticket combination,
			// which may occur if users, e.g. do set PC container as default.
			if ( System.Linq.Enumerable.All( ticketCodes, p => p == 6000437 ) )
			{
				// Reached when every ticket firm code is 6000437 but it did not match above, or
				// when the ticket lists no firm codes at all, since All is true on an empty set.
				throw new InvalidOperationException( string.Format( Strings.Error_ContainerDoesNotFitToTicket, _container.DisplayName ) );
			}

			return codes;
		}

		/// <summary>
		/// A code matches only if both the ticket and the candidate set contain it. Containers
		/// implementing the extended interface must also list it among their own firm codes.
		/// </summary>
		private bool TicketsContentMatches( HashSet<uint> ticketCodes, HashSet<uint> codesToMatch, uint firmCodeToCheck )
		{
			if ( _container is PELTELOR.ElreVia.LicenseManagement.ILicenseContainer2 container )
			{
				return container.FirmCodes.Contains( firmCodeToCheck ) && ticketCodes.Contains( firmCodeToCheck ) && codesToMatch.Contains( firmCodeToCheck );
			}
			return ticketCodes.Contains( firmCodeToCheck ) && codesToMatch.Contains( firmCodeToCheck );
		}

		/// <summary>
		/// Next is enabled only when a row is checked and real open licenses exist. This is called
		/// both before and after the check state changes.
		/// </summary>
		private void SetEnableNext()
		{
			// workaround aka bugfix, must be there due to some dialog logic implementation
			if ( _lvLicenses.CheckedItems.Count > 0 && _bOpenLicensesAvailable )
			{
				wizardControl.EnableNextButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.ENABLED;
				return;
			}
			wizardControl.EnableNextButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
		}

		/// <summary>
		/// Activates with a null ID list, shows any exception as an error and returns false, and
		/// restores the cursor in every case.
		/// </summary>
		private bool PerformLegacyLicenseActivation( string stTicketId, string url, HashSet<uint> relevantFirmCodes )
		{
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			try
			{
				_container.Activate( url, stTicketId, relevantFirmCodes, null );
			}
			catch ( Exception ex )
			{
				APEnvironment.MessageService.Error( ex.Message, "ExceptionOnPerformLegacyLicenseActivation" );
				_licenseServerComboBox.Focus();
				return false;
			}
			finally
			{
				this.Cursor = System.Windows.Forms.Cursors.Default;
			}

			return true;
		}

		/// <summary>
		/// Union of every license's firm code and the default firm codes, built as a new set on
		/// each read.
		/// </summary>
		private HashSet<uint> AvailableFirmCodes
		{
			get
			{
				HashSet<uint> availableFirmCodes = new HashSet<uint>();
				if ( _containerToLicenses != null )
				{
					foreach ( IEnumerable<PELTELOR.ElreVia.LicenseManagement.ILicenseInfo> licenses in _containerToLicenses.Values )
					{
						foreach ( PELTELOR.ElreVia.LicenseManagement.ILicenseInfo license in licenses )
						{
							availableFirmCodes.Add( license.FirmCode );
						}
					}
				}
				availableFirmCodes.AddRange( _defaultFirmcodes );
				return availableFirmCodes;
			}
		}

		/// <summary>
		/// Clearing the map drops the selection page from later sequences. When leaving that page,
		/// the current-page check still keeps it in the sequence, so Back goes to the activation
		/// page.
		/// </summary>
		protected override void OnBackClick( object sender, System.ComponentModel.CancelEventArgs e )
		{
			if ( _licenseToId != null )
			{
				_licenseToId.Clear();
			}

			this.UpdatePageSequence(false);
			this.SelectPage( _previousPage );
			e.Cancel = true; // Cancels moving towards the previous wizard page
		}

		/// <summary>
		/// Temporary request file named after the selected container's serial number; it needs
		/// _container to be set.
		/// </summary>
		private string TempContextFileName
		{
			get
			{
				return System.IO.Path.Combine( System.IO.Path.GetTempPath(), _container.SerialNumber + ".WibuCmRaC" );
			}
		}

		/// <summary>
		/// Setting DialogResult to None on a failure keeps the dialog open for correction. Pages
		/// other than the request and installation pages close with OK at once.
		/// </summary>
		protected override void OnFinishClick( object sender, System.EventArgs e )
		{
			PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage wp = GetSelectedPage();

			if ( wp == _requestPage )
			{
				SoftwareVendor swv = _vendorComboBox.SelectedItem as SoftwareVendor;

				// The firm code comes from the selected vendor item, or from the typed text parsed
				// as an unsigned integer; text that does not parse leaves it empty.
				uint? firmCode = null;
				if ( null != swv )
				{
					firmCode = swv.FirmCode;
				}
				else
				{
					uint iFirmCode;
					if ( uint.TryParse( _vendorComboBox.Text, out iFirmCode ) )
					{
						firmCode = iFirmCode;
					}
				}

				if ( !firmCode.HasValue )
				{
					APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.FirmCodeRequired, "FirmCodeRequired" );
					_vendorComboBox.Focus();
					base.DialogResult = DialogResult.None;
					return;
				}

				string stTemp = this.TempContextFileName;

				try
				{
					this.Cursor = Cursors.WaitCursor;

					// The context file is first written to the temp path and only then copied to
					// the chosen path, overwriting any existing file there.
					this._container.CreateContextFile( firmCode.Value.ToEnumerable(), stTemp );

					// An empty target path is reported after the temporary file has been written;
					// the finally block still removes that file.
					if ( 0 == _contextFileTextBox.Text.Trim().Length )
					{
						APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.FilePathRequired, "FilePathRequired" );
						_contextFileTextBox.Focus();
						base.DialogResult = DialogResult.None;
						return;
					}

					PELTELOR.ElreVia.Utilities.AuthFile.Copy( stTemp, _contextFileTextBox.Text , true);
				}
				catch ( Exception ex )
				{
					APEnvironment.MessageService.Error( ex.Message, "ExceptionOnOnFinishClickWithRequestPage" );
					base.DialogResult = DialogResult.None;
					return;
				}
				finally
				{
					try
					{
						// Failures while deleting the temp file are ignored so they cannot hide
						// the outcome of the request.
						PELTELOR.ElreVia.Utilities.AuthFile.Delete( stTemp );
					}
					catch { }

					this.Cursor = System.Windows.Forms.Cursors.Default;
				}
			}
			else if ( wp == _installationPage )
			{
				if ( 0 == _installLicenseTextBox.Text.Trim().Length )
				{
					APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.FilePathRequired, "FilePathRequired" );
					_installLicenseTextBox.Focus();
					base.DialogResult = DialogResult.None;
					return;
				}

				try
				{
					this.Cursor = Cursors.WaitCursor;

					// A false result from the install is reported as an error and keeps the dialog
					// open.
					if ( _container.InstallUpdateFile( _installLicenseTextBox.Text ) )
					{
						APEnvironment.MessageService.Information( LicenseManager.Properties.Resources.LicenseSuccessfullyInstalled, "LicenseSuccessfullyInstalled", _container.DisplayName );
					}
					else
					{
						APEnvironment.MessageService.Error( LicenseManager.Properties.Resources.LicenseNotInstalled, "LicenseNotInstalled", _container.DisplayName );
						_installLicenseTextBox.Focus();
						base.DialogResult = DialogResult.None;
						return;
					}
				}
				catch ( Exception ex )
				{
					APEnvironment.MessageService.Error( ex.Message, "ExceptionOnOnFinishClickWithInstallationPage" );
					base.DialogResult = DialogResult.None;
					return;
				}
				finally
				{
					this.Cursor = System.Windows.Forms.Cursors.Default;
				}
			}

			// Reached only after the chosen page's steps succeeded, or when the page has no finish
			// step of its own.
			base.DialogResult = DialogResult.OK;
		}


		/// <summary>
		/// Recomputes the sequence on every page entry so the button states follow the current
		/// radio choice.
		/// </summary>
		protected override void OnWizardPageEnter( PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage wp, PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl wc )
		{
			base.OnWizardPageEnter( wp, wc );

			this.UpdatePageSequence(false);
			if ( _activateLicenseRadioButton.Checked )
			{
				_ticketIdTextBox.Focus();
			}

		}

		/// <summary>
		/// Derives the neighbour pages from the visible list. If the current page is not in that
		/// list, IndexOf returns -1, leaving no previous page and making the first visible page the
		/// next one.
		/// </summary>
		private void UpdatePageSequence(bool bInitialCall)
		{
			// _whatToDoPage = 0
			// _activationPage = 1
			// _selectLicensesPage = 2
			// _requestPage = 3
			// _installationPage = 4
			// _activationFinishPage = 5

			WizardPage[] visiblePages = CalculateVisibleWizardPages();

			WizardPage currentPage;
			if ( bInitialCall )
			{
				this.SelectPage( visiblePages[ 0 ] );
				currentPage = visiblePages[ 0 ];
			}
			else
			{
				currentPage = GetSelectedPage();
			}

			// For example, with install chosen the list is what-to-do, installation. On the
			// installation page the index is 1, so there is no next page, Next is disabled and
			// Finish is enabled.
			int currentIndex = System.Array.IndexOf( visiblePages, currentPage );

			_previousPage = null;
			if ( currentIndex > 0 )
			{
				_previousPage = visiblePages[ currentIndex - 1 ];
			}

			_nextPage = null;
			if ( currentIndex < visiblePages.Length - 1 )
			{
				_nextPage = visiblePages[ currentIndex + 1 ];
			}

			wizardControl.EnableBackButton = ( _previousPage != null ) ? PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.ENABLED : PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			wizardControl.EnableCancelButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.ENABLED;
			wizardControl.EnableCloseButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			// Finish stays disabled on the selection page even though it can be the last page
			// before finishing; leaving it always goes through OnNextClick.
			if ( currentPage == _selectLicensesPage )
			{
				wizardControl.EnableFinishButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			}
			else
			{
				wizardControl.EnableFinishButton = ( _nextPage == null ) ? PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.ENABLED : PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			}
			wizardControl.EnableHelpButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			wizardControl.EnableNextButton = ( _nextPage != null ) ? PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.ENABLED : PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;
			wizardControl.EnableUpdateButton = PELTELOR.ElreVia.ControlsContrib.Controls.WizardControl.Status.DISABLED;

		}

		/// <summary>
		/// Builds the ordered page list for the checked radio button; with none checked, only the
		/// first page is shown.
		/// </summary>
		private WizardPage[] CalculateVisibleWizardPages()
		{
			if ( _activateLicenseRadioButton.Checked )
			{
				// More than one activatable name requires manual selection, unless a repository
				// pick already fixed the licenses.
				if ( _licenseToId != null && _licenseToId.Count > 1 )
				{
					if ( _repositoryResult != null )
					{
						// If the license registry was used to scan tickets we don't need to show the select licenses page
						return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage, _activationPage, _activationFinishPage };
					}
					else
					{
						return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage, _activationPage, _selectLicensesPage, _activationFinishPage };
					}
				}

				// Bug fix LS-4.070, license server activation is based on the sub-page
				// license server url activation setting. Therefore the selection dialog must
				// be displayed in consistent situation at least once on the server connection page.
				// That's the case if all available licenses have been allocated for activation at server site
				var selelctedPage = this.GetSelectedPage();
				// While the selection page is current, it stays in the list even after the map was
				// cleared. This keeps the current page's index valid for Back.
				if ( selelctedPage == _selectLicensesPage )
				{
					return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { this._whatToDoPage, this._activationPage, _selectLicensesPage, _activationFinishPage };
				}
				else
				{
					return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage, _activationPage, _activationFinishPage };
				}
			}
			else if ( _installLicenseRadioButton.Checked )
			{
				return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage, _installationPage };
			}
			else if ( _requestLicenseRadioButton.Checked )
			{
				return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage, _requestPage };
			}
			else
			{
				return new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] { _whatToDoPage };
			}
		}

		/// <summary>
		/// The index change is wrapped in the refill flag so check events raised during the switch
		/// do not recompute the sequence.
		/// </summary>
		private void SelectPage( PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage wizardPage )
		{
			_bDuringRefill = true;
			wizardControl.SelectedIndex = wizardControl.WizardPages.IndexOf( wizardPage );
			_bDuringRefill = false;
		}

		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage GetSelectedPage()
		{
			return wizardControl.WizardPages[ wizardControl.SelectedIndex];
		}

		private void _saveRequestButton_Click( object sender, System.EventArgs e )
		{
			_saveRequestFileDialog.FileName = _contextFileTextBox.Text;

			if ( _saveRequestFileDialog.ShowDialog( this ) == System.Windows.Forms.DialogResult.OK )
			{
				_contextFileTextBox.Text = _saveRequestFileDialog.FileName;
			}
		}

		private void _installLicenseButton_Click( object sender, System.EventArgs e )
		{
			_installLicenseFileDialog.FileName = _installLicenseTextBox.Text;

			if ( _installLicenseFileDialog.ShowDialog( this ) == System.Windows.Forms.DialogResult.OK )
			{
				_installLicenseTextBox.Text = _installLicenseFileDialog.FileName;
			}
		}

		/// <summary>
		/// ItemChecked fires after the check state has changed, so the page sequence and the Next
		/// state are recomputed from the final state.
		/// </summary>
		private void OnLvLicensesItemChecked( object sender, System.Windows.Forms.ItemCheckedEventArgs e )
		{
			if ( !_bDuringRefill )
			{
				this.UpdatePageSequence(false);
			}
			this.SetEnableNext();
		}

		/// <summary>
		/// Does nothing when no repository service is available. Writing the ticket ID into the
		/// text box raises TextChanged, which runs the container preselection.
		/// </summary>
		private void OnBtnSelectFromRepClick( object sender, System.EventArgs e )
		{
			PELTELOR.ElreVia.LicenseManagement.ILicenseRepositoryService service = APEnvironment.TryCreateLicenseRepositoryService();
			if ( null != service )
			{
				_repositoryResult = service.Invoke();
				if ( null != _repositoryResult )
				{
					_ticketIdTextBox.Text = _repositoryResult.TicketId;
					_lbSelectedLicenses.Text = string.Format( LicenseManager.Properties.Resources.NumberSelectedText, System.Linq.Enumerable.Count( _repositoryResult.SelectedLicenseIds ) );
				}
				else
				{
					_ticketIdTextBox.Text = string.Empty;
					_lbSelectedLicenses.Text = string.Empty;
				}
			}
		}

		/// <summary>
		/// ItemCheck fires before the state changes, so CheckedItems still holds the old set here;
		/// OnLvLicensesItemChecked re-evaluates afterwards.
		/// </summary>
		private void OnLvLicensesItemCheck( object sender, System.Windows.Forms.ItemCheckEventArgs e )
		{
			SetEnableNext();
		}

		private void OnTicketIdTextBoxTextChanged( object sender, EventArgs e )
		{
			this.PreSelectContainer();
		}

		/// <summary>
		/// Runs on each ticket text change and each server change. Invalid or incomplete input
		/// leaves the container selection as it is, while a missing or malformed server also shows
		/// the URL error.
		/// </summary>
		private void PreSelectContainer()
		{
			string stTicketId = _ticketIdTextBox.Text;
			string ls = ValidateUrl();

			if ( string.IsNullOrEmpty( ls ) )
			{
				return;
			}
			bool valid = IsValidTicket( stTicketId );
			if ( valid )
			{
				// The manager is initialized only once here, with the first server that was valid
				// when a valid ticket ID was entered.
				if ( !this._communicationManagerInitialized )
				{
					PELTELOR.ElreVia.CodeMeter.CodeMeterWebCommunicationManager.Initialize( ls, LicenseHelper.GetTemporaryAbsoluteFilename );
					_communicationManagerInitialized = true;
				}
				PELTELOR.ElreVia.CodeMeter.ITicketInformation ti = null;
				try
				{
					ti = PELTELOR.ElreVia.CodeMeter.CodeMeterWebCommunicationManager.GetTicketInformation( stTicketId );
				}
				catch ( Exception )
				{
				}

				// A failed query leaves the ticket information null, and the overload then returns
				// without changing the selection.
				this.PreSelectContainer( ti );
			}
		}

		/// <summary>
		/// Scans every ticket license for three firm codes and picks the first container
		/// implementing the extended interface that lists the highest-ranked code present. The rank
		/// is 6000437, then 5000304, then 101597.
		/// </summary>
		private void PreSelectContainer( PELTELOR.ElreVia.CodeMeter.ITicketInformation ticketInformation )
		{
			bool contains6000437 = false;
			bool contains101597 = false;
			bool contains5000304 = false;

			if ( null == ticketInformation )
			{
				return;
			}

			foreach ( var tl in ticketInformation.TicketLicenses )
			{
				contains6000437 |= tl.LicensingSystems.Any( p => p.FirmCode == 6000437 );
				contains101597 |= tl.LicensingSystems.Any( p => p.FirmCode == 101597 );
				contains5000304 |= tl.LicensingSystems.Any( p => p.FirmCode == 5000304 );
			}

			// Use container from web
			PELTELOR.ElreVia.LicenseManagement.ILicenseContainer bestContainer = null;

			// Order: Use dongle container first
			if ( contains6000437 )
			{
				bestContainer = _containerToLicenses.Keys.OfType<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer2>().FirstOrDefault( p => p.FirmCodes.Any( fc => fc == 6000437 ) );
			}

			// Then we try the activation key
			if ( bestContainer == null && contains5000304 )
			{
				bestContainer = _containerToLicenses.Keys.OfType<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer2>().FirstOrDefault( p => p.FirmCodes.Any( fc => fc == 5000304 ) );
			}

			// Use PC desktop scenario container only if the other container could not be found
			if ( bestContainer == null && contains101597 )
			{
				bestContainer = _containerToLicenses.Keys.OfType<PELTELOR.ElreVia.LicenseManagement.ILicenseContainer2>().FirstOrDefault( p => p.FirmCodes.Any( fc => fc == 101597 ) );
			}

			if ( null != bestContainer )
			{
				// The combo box entry is matched by serial number, because the picked container
				// came from the map keys and not from the combo box entries.
				ContainerItem ciSelect = this._cbContainer.Items.OfType<ContainerItem>().FirstOrDefault( p => p.Container.SerialNumber == bestContainer.SerialNumber );
				_cbContainer.SelectedIndex = this._cbContainer.Items.IndexOf( ciSelect );
			}
		}

		/// <summary>
		/// Shared by all three container combo boxes; the last change on any of them decides the
		/// container used for the next action.
		/// </summary>
		private void OnContainerComboboxSelectedIndexChanged( object sender, EventArgs e )
		{
			var cb = sender as ComboBox;
			ContainerItem ci = ( sender as ComboBox )?.SelectedItem as ContainerItem;

			_container = ( null != ci ) ? ci.Container : null;

			// Only the request page's combo box proposes a default file on the desktop, named
			// after the container's serial number.
			if ( cb == _cbContainer2 )
			{
				// Fill standard filename
				_contextFileTextBox.Text = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Desktop ), string.Format( "Container_{0}", _container.SerialNumber + ".WibuCmRaC" ) );
				_contextFileTextBox.Refresh();
			}
		}

		/// <summary>
		/// A different server can give different ticket information, so the container preselection
		/// runs again.
		/// </summary>
		private void OnLicenseServerComboBoxSelectedIndexChanged( object sender, EventArgs e )
		{
			PreSelectContainer();
		}

		/// <summary>
		/// Releases the designer components before the base form disposes itself.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateLicensesWizardDialog));
			this._whatToDoPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this._installLicenseRadioButton = new System.Windows.Forms.RadioButton();
			this._requestLicenseRadioButton = new System.Windows.Forms.RadioButton();
			this._activateLicenseRadioButton = new System.Windows.Forms.RadioButton();
			this._activationPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this._lbContainer = new System.Windows.Forms.Label();
			this._cbContainer = new System.Windows.Forms.ComboBox();
			this._lbSelectedLicenses = new System.Windows.Forms.Label();
			this._btnSelectFromRep = new System.Windows.Forms.Button();
			this._licenseServerComboBox = new System.Windows.Forms.ComboBox();
			this._ticketIdTextBox = new System.Windows.Forms.MaskedTextBox();
			this._requestPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this._cbContainer2 = new System.Windows.Forms.ComboBox();
			this._contextFileButton = new System.Windows.Forms.Button();
			this._contextFileTextBox = new System.Windows.Forms.TextBox();
			this._vendorComboBox = new System.Windows.Forms.ComboBox();
			this._installationPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this.label16 = new System.Windows.Forms.Label();
			this._cbContainer3 = new System.Windows.Forms.ComboBox();
			this.label14 = new System.Windows.Forms.Label();
			this._installLicenseButton = new System.Windows.Forms.Button();
			this._installLicenseTextBox = new System.Windows.Forms.TextBox();
			this._activationFinishPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this._saveRequestFileDialog = new System.Windows.Forms.SaveFileDialog();
			this._installLicenseFileDialog = new System.Windows.Forms.OpenFileDialog();
			this._selectLicensesPage = new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage();
			this.label12 = new System.Windows.Forms.Label();
			this._lvLicenses = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			System.Windows.Forms.Label label1;
			System.Windows.Forms.Label label2;
			System.Windows.Forms.Label label3;
			System.Windows.Forms.Label label4;
			System.Windows.Forms.Label label6;
			System.Windows.Forms.Label label7;
			System.Windows.Forms.Label label8;
			System.Windows.Forms.Label label9;
			System.Windows.Forms.Label label10;
			System.Windows.Forms.Label label11;
			System.Windows.Forms.Label label5;
			System.Windows.Forms.Label label15;
			System.Windows.Forms.Label label13;
			label1 = new System.Windows.Forms.Label();
			label2 = new System.Windows.Forms.Label();
			label3 = new System.Windows.Forms.Label();
			label4 = new System.Windows.Forms.Label();
			label6 = new System.Windows.Forms.Label();
			label7 = new System.Windows.Forms.Label();
			label8 = new System.Windows.Forms.Label();
			label9 = new System.Windows.Forms.Label();
			label10 = new System.Windows.Forms.Label();
			label11 = new System.Windows.Forms.Label();
			label5 = new System.Windows.Forms.Label();
			label15 = new System.Windows.Forms.Label();
			label13 = new System.Windows.Forms.Label();
			this._whatToDoPage.SuspendLayout();
			this._activationPage.SuspendLayout();
			this._requestPage.SuspendLayout();
			this._installationPage.SuspendLayout();
			this._activationFinishPage.SuspendLayout();
			this._selectLicensesPage.SuspendLayout();
			this.SuspendLayout();
			//
			// wizardControl
			//
			resources.ApplyResources(this.wizardControl, "wizardControl");
			this.wizardControl.Picture = ((System.Drawing.Image)(resources.GetObject("wizardControl.Picture")));
			this.wizardControl.SelectedIndex = 1;
			this.wizardControl.WizardPages.AddRange(new PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage[] {
            this._whatToDoPage,
            this._activationPage,
            this._selectLicensesPage,
            this._requestPage,
            this._installationPage,
            this._activationFinishPage});
			//
			// label1
			//
			label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label1, "label1");
			label1.Name = "label1";
			//
			// label2
			//
			label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label2, "label2");
			label2.Name = "label2";
			//
			// label3
			//
			label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label3, "label3");
			label3.Name = "label3";
			//
			// label4
			//
			label4.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label4, "label4");
			label4.Name = "label4";
			//
			// label6
			//
			label6.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label6, "label6");
			label6.Name = "label6";
			//
			// label7
			//
			label7.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label7, "label7");
			label7.Name = "label7";
			//
			// label8
			//
			label8.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label8, "label8");
			label8.Name = "label8";
			//
			// label9
			//
			label9.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label9, "label9");
			label9.Name = "label9";
			//
			// label10
			//
			label10.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label10, "label10");
			label10.Name = "label10";
			//
			// label11
			//
			label11.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label11, "label11");
			label11.Name = "label11";
			//
			// label5
			//
			label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label5, "label5");
			label5.Name = "label5";
			//
			// label15
			//
			resources.ApplyResources(label15, "label15");
			label15.Name = "label15";
			//
			// label13
			//
			label13.FlatStyle = System.Windows.Forms.FlatStyle.System;
			resources.ApplyResources(label13, "label13");
			label13.Name = "label13";
			//
			// _whatToDoPage
			//
			resources.ApplyResources(this._whatToDoPage, "_whatToDoPage");
			this._whatToDoPage.Controls.Add(label3);
			this._whatToDoPage.Controls.Add(this._installLicenseRadioButton);
			this._whatToDoPage.Controls.Add(label2);
			this._whatToDoPage.Controls.Add(this._requestLicenseRadioButton);
			this._whatToDoPage.Controls.Add(label1);
			this._whatToDoPage.Controls.Add(this._activateLicenseRadioButton);
			this._whatToDoPage.FullPage = false;
			this._whatToDoPage.Name = "_whatToDoPage";
			this._whatToDoPage.Selected = false;
			//
			// _installLicenseRadioButton
			//
			resources.ApplyResources(this._installLicenseRadioButton, "_installLicenseRadioButton");
			this._installLicenseRadioButton.Name = "_installLicenseRadioButton";
			this._installLicenseRadioButton.UseVisualStyleBackColor = true;
			//
			// _requestLicenseRadioButton
			//
			resources.ApplyResources(this._requestLicenseRadioButton, "_requestLicenseRadioButton");
			this._requestLicenseRadioButton.Name = "_requestLicenseRadioButton";
			this._requestLicenseRadioButton.UseVisualStyleBackColor = true;
			//
			// _activateLicenseRadioButton
			//
			resources.ApplyResources(this._activateLicenseRadioButton, "_activateLicenseRadioButton");
			this._activateLicenseRadioButton.Checked = true;
			this._activateLicenseRadioButton.Name = "_activateLicenseRadioButton";
			this._activateLicenseRadioButton.TabStop = true;
			this._activateLicenseRadioButton.UseVisualStyleBackColor = true;
			//
			// _activationPage
			//
			resources.ApplyResources(this._activationPage, "_activationPage");
			this._activationPage.Controls.Add(this._lbContainer);
			this._activationPage.Controls.Add(this._cbContainer);
			this._activationPage.Controls.Add(this._lbSelectedLicenses);
			this._activationPage.Controls.Add(this._btnSelectFromRep);
			this._activationPage.Controls.Add(label7);
			this._activationPage.Controls.Add(this._licenseServerComboBox);
			this._activationPage.Controls.Add(label6);
			this._activationPage.Controls.Add(this._ticketIdTextBox);
			this._activationPage.Controls.Add(label4);
			this._activationPage.FullPage = false;
			this._activationPage.Name = "_activationPage";
			//
			// _lbContainer
			//
			resources.ApplyResources(this._lbContainer, "_lbContainer");
			this._lbContainer.Name = "_lbContainer";
			//
			// _cbContainer
			//
			this._cbContainer.FormattingEnabled = true;
			resources.ApplyResources(this._cbContainer, "_cbContainer");
			this._cbContainer.Name = "_cbContainer";
			this._cbContainer.SelectedIndexChanged += new System.EventHandler(this.OnContainerComboboxSelectedIndexChanged);
			//
			// _lbSelectedLicenses
			//
			resources.ApplyResources(this._lbSelectedLicenses, "_lbSelectedLicenses");
			this._lbSelectedLicenses.Name = "_lbSelectedLicenses";
			//
			// _btnSelectFromRep
			//
			resources.ApplyResources(this._btnSelectFromRep, "_btnSelectFromRep");
			this._btnSelectFromRep.Name = "_btnSelectFromRep";
			this._btnSelectFromRep.UseVisualStyleBackColor = true;
			this._btnSelectFromRep.Click += new System.EventHandler(this.OnBtnSelectFromRepClick);
			//
			// _licenseServerComboBox
			//
			this._licenseServerComboBox.FormattingEnabled = true;
			resources.ApplyResources(this._licenseServerComboBox, "_licenseServerComboBox");
			this._licenseServerComboBox.Name = "_licenseServerComboBox";
			this._licenseServerComboBox.Sorted = true;
			this._licenseServerComboBox.SelectedIndexChanged += new System.EventHandler(this.OnLicenseServerComboBoxSelectedIndexChanged);
			//
			// _ticketIdTextBox
			//
			resources.ApplyResources(this._ticketIdTextBox, "_ticketIdTextBox");
			this._ticketIdTextBox.Name = "_ticketIdTextBox";
			this._ticketIdTextBox.TextChanged += new System.EventHandler(this.OnTicketIdTextBoxTextChanged);
			//
			// _requestPage
			//
			resources.ApplyResources(this._requestPage, "_requestPage");
			this._requestPage.Controls.Add(label13);
			this._requestPage.Controls.Add(this._cbContainer2);
			this._requestPage.Controls.Add(label5);
			this._requestPage.Controls.Add(this._contextFileButton);
			this._requestPage.Controls.Add(this._contextFileTextBox);
			this._requestPage.Controls.Add(label10);
			this._requestPage.Controls.Add(this._vendorComboBox);
			this._requestPage.Controls.Add(label9);
			this._requestPage.Controls.Add(label8);
			this._requestPage.FullPage = false;
			this._requestPage.Name = "_requestPage";
			this._requestPage.Selected = false;
			//
			// _cbContainer2
			//
			this._cbContainer2.FormattingEnabled = true;
			resources.ApplyResources(this._cbContainer2, "_cbContainer2");
			this._cbContainer2.Name = "_cbContainer2";
			this._cbContainer2.SelectedIndexChanged += new System.EventHandler(this.OnContainerComboboxSelectedIndexChanged);
			//
			// _contextFileButton
			//
			resources.ApplyResources(this._contextFileButton, "_contextFileButton");
			this._contextFileButton.Name = "_contextFileButton";
			this._contextFileButton.UseVisualStyleBackColor = true;
			this._contextFileButton.Click += new System.EventHandler(this._saveRequestButton_Click);
			//
			// _contextFileTextBox
			//
			resources.ApplyResources(this._contextFileTextBox, "_contextFileTextBox");
			this._contextFileTextBox.Name = "_contextFileTextBox";
			//
			// _vendorComboBox
			//
			this._vendorComboBox.FormattingEnabled = true;
			resources.ApplyResources(this._vendorComboBox, "_vendorComboBox");
			this._vendorComboBox.Name = "_vendorComboBox";
			this._vendorComboBox.Sorted = true;
			//
			// _installationPage
			//
			resources.ApplyResources(this._installationPage, "_installationPage");
			this._installationPage.Controls.Add(this.label16);
			this._installationPage.Controls.Add(this._cbContainer3);
			this._installationPage.Controls.Add(this.label14);
			this._installationPage.Controls.Add(this._installLicenseButton);
			this._installationPage.Controls.Add(this._installLicenseTextBox);
			this._installationPage.Controls.Add(label11);
			this._installationPage.FullPage = false;
			this._installationPage.Name = "_installationPage";
			this._installationPage.Selected = false;
			//
			// label16
			//
			resources.ApplyResources(this.label16, "label16");
			this.label16.Name = "label16";
			//
			// _cbContainer3
			//
			this._cbContainer3.FormattingEnabled = true;
			resources.ApplyResources(this._cbContainer3, "_cbContainer3");
			this._cbContainer3.Name = "_cbContainer3";
			this._cbContainer3.SelectedIndexChanged += new System.EventHandler(this.OnContainerComboboxSelectedIndexChanged);
			//
			// label14
			//
			resources.ApplyResources(this.label14, "label14");
			this.label14.Name = "label14";
			//
			// _installLicenseButton
			//
			resources.ApplyResources(this._installLicenseButton, "_installLicenseButton");
			this._installLicenseButton.Name = "_installLicenseButton";
			this._installLicenseButton.UseVisualStyleBackColor = true;
			this._installLicenseButton.Click += new System.EventHandler(this._installLicenseButton_Click);
			//
			// _installLicenseTextBox
			//
			resources.ApplyResources(this._installLicenseTextBox, "_installLicenseTextBox");
			this._installLicenseTextBox.Name = "_installLicenseTextBox";
			//
			// _activationFinishPage
			//
			resources.ApplyResources(this._activationFinishPage, "_activationFinishPage");
			this._activationFinishPage.Controls.Add(label15);
			this._activationFinishPage.FullPage = false;
			this._activationFinishPage.Name = "_activationFinishPage";
			this._activationFinishPage.Selected = false;
			//
			// _saveRequestFileDialog
			//
			this._saveRequestFileDialog.DefaultExt = "WibuCmRaC";
			resources.ApplyResources(this._saveRequestFileDialog, "_saveRequestFileDialog");
			//
			// _installLicenseFileDialog
			//
			this._installLicenseFileDialog.DefaultExt = "WibuCmRaU";
			this._installLicenseFileDialog.FileName = "openFileDialog1";
			resources.ApplyResources(this._installLicenseFileDialog, "_installLicenseFileDialog");
			//
			// _selectLicensesPage
			//
			resources.ApplyResources(this._selectLicensesPage, "_selectLicensesPage");
			this._selectLicensesPage.Controls.Add(this.label12);
			this._selectLicensesPage.Controls.Add(this._lvLicenses);
			this._selectLicensesPage.FullPage = false;
			this._selectLicensesPage.Name = "_selectLicensesPage";
			this._selectLicensesPage.Selected = false;
			//
			// label12
			//
			resources.ApplyResources(this.label12, "label12");
			this.label12.Name = "label12";
			//
			// _lvLicenses
			//
			this._lvLicenses.CheckBoxes = true;
			this._lvLicenses.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
			resources.ApplyResources(this._lvLicenses, "_lvLicenses");
			this._lvLicenses.HideSelection = false;
			this._lvLicenses.Name = "_lvLicenses";
			this._lvLicenses.UseCompatibleStateImageBehavior = false;
			this._lvLicenses.View = System.Windows.Forms.View.Details;
			this._lvLicenses.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.OnLvLicensesItemCheck);
			this._lvLicenses.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnLvLicensesItemChecked);
			//
			// columnHeader1
			//
			resources.ApplyResources(this.columnHeader1, "columnHeader1");
			//
			// columnHeader2
			//
			resources.ApplyResources(this.columnHeader2, "columnHeader2");
			//
			// columnHeader3
			//
			resources.ApplyResources(this.columnHeader3, "columnHeader3");
			//
			// columnHeader4
			//
			resources.ApplyResources(this.columnHeader4, "columnHeader4");
			//
			// UpdateLicensesWizardDialog
			//
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpdateLicensesWizardDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this._whatToDoPage.ResumeLayout(false);
			this._whatToDoPage.PerformLayout();
			this._activationPage.ResumeLayout(false);
			this._activationPage.PerformLayout();
			this._requestPage.ResumeLayout(false);
			this._requestPage.PerformLayout();
			this._installationPage.ResumeLayout(false);
			this._installationPage.PerformLayout();
			this._activationFinishPage.ResumeLayout(false);
			this._activationFinishPage.PerformLayout();
			this._selectLicensesPage.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
		/// <summary>
		/// Designer-created controls. The six wizard pages are registered in the wizard control in
		/// this order: what-to-do, activation, selection, request, installation, finish.
		/// </summary>
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _whatToDoPage;
		private System.Windows.Forms.RadioButton _activateLicenseRadioButton;
		private System.Windows.Forms.RadioButton _requestLicenseRadioButton;
		private System.Windows.Forms.RadioButton _installLicenseRadioButton;
		private WizardPage _activationPage;
		private System.Windows.Forms.MaskedTextBox _ticketIdTextBox;
		private System.Windows.Forms.ComboBox _licenseServerComboBox;
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _requestPage;
		private System.Windows.Forms.ComboBox _vendorComboBox;
		private System.Windows.Forms.Button _contextFileButton;
		private System.Windows.Forms.TextBox _contextFileTextBox;
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _installationPage;
		private System.Windows.Forms.Button _installLicenseButton;
		private System.Windows.Forms.TextBox _installLicenseTextBox;
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _activationFinishPage;
		private System.Windows.Forms.SaveFileDialog _saveRequestFileDialog;
		private System.Windows.Forms.OpenFileDialog _installLicenseFileDialog;
		private PELTELOR.ElreVia.ControlsContrib.Controls.WizardPage _selectLicensesPage;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.ListView _lvLicenses;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.Button _btnSelectFromRep;
		private System.Windows.Forms.Label _lbSelectedLicenses;
		private System.Windows.Forms.Label _lbContainer;
		private System.Windows.Forms.ComboBox _cbContainer;
		private System.Windows.Forms.ComboBox _cbContainer2;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.ComboBox _cbContainer3;
		private System.Windows.Forms.Label label14;
	}
}
