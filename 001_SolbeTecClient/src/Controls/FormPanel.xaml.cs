/*
 * Hosts an embedded WinForms web browser that shows the selected form page and turns posted form
 * data into a tender that the main manager then downloads and decrypts. Selecting an entry in the
 * list box navigates the browser to that form's local file, and state changes from the main
 * manager add or remove the overview and report forms. A COM event sink reads each navigation's
 * post body: the folder variant validates its inputs and builds the tender from a folder, while
 * the file variant builds it from a single file. The last submitted ident code and part are kept
 * on the form manager and written back into the start page when it loads again. After every state
 * change, the saved view setting reselects its form.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Library.Entities;
using SolbeTec.Client.Helper;
using SolbeTec.Client.Interop;

namespace SolbeTec.Client.Controls
{
	/// <summary>
	/// Interaktionslogik für FormPanel.xaml
	/// </summary>
	public partial class FormPanel : UserControl
	{
		#region Constructor
		/// <summary>
		/// InitializeComponent must run before Initialize, because Initialize uses the list box and
		/// browser controls that the XAML creates.
		/// </summary>
		public FormPanel()
		{
			this.InitializeComponent();

			this.Initialize();
		}
		#endregion

		/// <summary>
		/// Kept so that the browser's event connection lives as long as the panel.
		/// </summary>
		private System.Windows.Forms.AxHost.ConnectionPointCookie _browserEvents;

		private void Initialize()
		{
			// In the designer the singletons and settings are not touched, so the panel renders
			// without runtime services.
			if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
			{
				MainManager.Instance.StateChanged += MainManager_StateChanged;
				this.lbFormSelection.ItemsSource = FormManager.GetForms();
				this.wbFormBrowser.DocumentCompleted += DocumentCompleted;
				// The browser's ActiveX instance exists once its handle is created; putting the
				// browser into its host during InitializeComponent usually creates it already.
				void ConnectBrowserEvents() => this._browserEvents = new System.Windows.Forms.AxHost.ConnectionPointCookie(
					this.wbFormBrowser.ActiveXInstance, new DWebBrowserEvents2Sink(wbFormBrowser_BeforeNavigate2), typeof(DWebBrowserEvents2));
				// A null ActiveX instance means the browser handle does not exist yet, so
				// connecting the event sink is deferred to HandleCreated.
				if (this.wbFormBrowser.ActiveXInstance != null)
				{
					ConnectBrowserEvents();
				}
				else
				{
					this.wbFormBrowser.HandleCreated += (sender, e) => ConnectBrowserEvents();
				}
			}
		}

		/// <summary>
		/// NoFiles drops the overview and report forms and selects the first entry, while
		/// Downloaded adds the overview form at most once; every state then falls through to the
		/// reselect loop below.
		/// </summary>
		private void UpdateView(MainManager.States state)
		{
			switch (state)
			{
				case MainManager.States.NoFiles:
					FormManager.Instance.Remove(FormType.Overview);
					FormManager.Instance.Remove(FormType.Report);

					this.lbFormSelection.SelectedIndex = 0;
					break;
				case MainManager.States.Downloaded:
					FormInfo fiOverview = FormManager.Instance.Find(FormType.Overview);
					if (null == fiOverview)
					{
						// Builds the expected overview file name from the tender codes, e.g.
						// BiCode "X1" with PartNumber "3" gives "X1_3", and an empty part number
						// gives just "X1"; ".htm" is appended next.
						string sFileName = (string.IsNullOrEmpty(MainManager.Instance.Tender.PartNumber)) ? MainManager.Instance.Tender.BiCode : MainManager.Instance.Tender.BiCode + "_" + MainManager.Instance.Tender.PartNumber;
						// The match is an exact, case-sensitive comparison on the encrypted file
						// name; if no document matches, no overview form is added.
						DocumentInfo diOverview = MainManager.Instance.Tender.Documents.ToList().Find(info => info.EncryptedFileInfo.Name.Equals(sFileName + ".htm"));
						if (null != diOverview)
						{
							fiOverview = new FormInfo(FormType.Overview)
							{
								Title = CodeBehindLanguageManager.Instance["Form_Overview_Title"],
								Description = CodeBehindLanguageManager.Instance["Form_Overview_Description"],
								LocalUri = diOverview.EncryptedFileInfo.FullName
							};
							// The form is registered before the file is checked on disk, so the
							// entry appears even if the file is not there yet.
							FormManager.Instance.Add(fiOverview);

							if (File.Exists(diOverview.EncryptedFileInfo.FullName.Unc()))
							{
								// The title is parsed only when none is set, and the page is read
								// as ISO-8859-1 text.
								if (string.IsNullOrEmpty(MainManager.Instance.Tender.Title))
								{
									MainManager.Instance.Tender.Title = OverviewPageParser.TryParseTenderTitle(File.ReadAllText(diOverview.EncryptedFileInfo.FullName.Unc(), Encoding.GetEncoding("iso-8859-1")));
								}
							}
						}
					}
					break;
				// These states leave the form list as it is.
				case MainManager.States.Unknown:
				case MainManager.States.Decrypting:
				case MainManager.States.Decrypted:
					break;
			}

			// Selects the first form whose type equals the saved SwitchView value; if none
			// matches, the current selection stays. Setting SelectedItem raises SelectionChanged,
			// which navigates the browser.
			foreach (var item in this.lbFormSelection.Items)
			{
				FormInfo fiLastUsed = item as FormInfo;
				if (null != fiLastUsed)
				{
					if (fiLastUsed.Type == (FormType) Client.Properties.Settings.Default.SwitchView)
					{
						this.lbFormSelection.SelectedItem = fiLastUsed;
						break;
					}
				}
			}
		}

		void MainManager_StateChanged(object sender, StateChangedEventArgs e)
		{
			this.UpdateView(e.State);
		}

		private void lbFormSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only a single newly selected item navigates; a pure deselection leaves the browser
			// on its current page.
			if (e.AddedItems.Count == 1)
			{
				FormInfo fiSelected = e.AddedItems[0] as FormInfo;
				if (null != fiSelected)
				{
					// A long path only produces an error box; navigation still happens.
					if (fiSelected.LocalUri.Length >= 260)
					{
						MessageBoxFactory.ShowErrorBox("Achtung", "Der Pfad zur Anzeige der Ergebnisse ist sehr lang. Deswegen können sie hier evtl. nicht angezeigt werden.\nDie Entschlüsselung wird fortgesetzt!\n\n" + fiSelected.LocalUri.NoUnc());
					}
					this.wbFormBrowser.Url = fiSelected.LocalUri.UncUri();
				}
			}
		}

		/// <summary>
		/// When a page ending in "start.htm" (any case) finishes loading, its folder, ident code
		/// and part fields are prefilled from the settings and from the last submission; a missing
		/// element is simply skipped.
		/// </summary>
		private void DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
		{
			if (this.wbFormBrowser.Document != null)
			{
				if (!string.IsNullOrEmpty(e.Url?.AbsolutePath) && e.Url.AbsolutePath.EndsWith("start.htm", StringComparison.OrdinalIgnoreCase))
				{
					System.Windows.Forms.HtmlElement heInput = this.wbFormBrowser.Document.GetElementById("folder");
					if (heInput != null)
					{
						heInput.InnerText = Client.Properties.Settings.Default.DownloadFolder;
					}

					heInput = this.wbFormBrowser.Document.GetElementById("identCode");
					if (heInput != null)
					{
						heInput.InnerText = FormManager.Instance.LastIdentCode;
					}

					heInput = this.wbFormBrowser.Document.GetElementById("partNumber");
					if (heInput != null)
					{
						heInput.InnerText = FormManager.Instance.LastPart;
					}
				}
			}
		}

		/// <summary>
		/// Runs before every browser navigation; cancel is never assigned, so the navigation itself
		/// goes ahead. The post body is decoded with the page's own encoding, and a navigation
		/// without post data parses to an empty collection, so nothing else happens.
		/// </summary>
		private void wbFormBrowser_BeforeNavigate2(object sender, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
		{
			if (this.wbFormBrowser.Document != null)
			{
				Encoding encoding = Encoding.GetEncoding(this.wbFormBrowser.Document.Encoding);
				NameValueCollection parseData = HttpUtility.ParseQueryString(encoding.GetString(postData as byte[] ?? new byte[0]), encoding);
				if (parseData.HasKeys())
				{
					TenderInfo ti;
					// A non-empty "start_neu" field selects the folder variant; any other post
					// with keys is treated as the file variant.
					if (!string.IsNullOrEmpty(parseData["start_neu"]))
					{
						// Create tender from complete folder ...
						string sFolder = parseData["folder"];
						string sIdentCode = parseData["identCode"];
						string sPartNumber = parseData["partNumber"];

						// The ident code must be "D", then a digit 4 to 9, then eight digits:
						// "D412345678" passes, while "D312345678" and "D41234567" fail.
						Regex rIdentCode = new Regex(@"^D[4-9][0-9]{8}$");
						// Checks run in order (folder, ident code present, ident code format), and
						// the first failure returns before any state is changed.
						if (string.IsNullOrEmpty(sFolder))
						{
							MessageBoxFactory.ShowErrorBox("Fehler", "Bitte ein Verzeichnis auswählen!");
							return;
						}
						else if (string.IsNullOrEmpty(sIdentCode))
						{
							MessageBoxFactory.ShowErrorBox("Fehler", "Bitte Portal-IdentCode eingeben!");
							return;
						}
						else if (!rIdentCode.IsMatch(sIdentCode))
						{
							MessageBoxFactory.ShowErrorBox("Fehler", "Der Portal-IdentCode ist ungültig (erforderlich: 'D' und 9 Ziffern)");
							return;
						}

						// A long folder path only warns; processing continues.
						if (sFolder.Length >= 200)
						{
							MessageBoxFactory.ShowWarningBox("Achtung", "Der Pfad zu den Angebotsdateien ist sehr lang. Deswegen können sie evtl. nicht gelesen werden.\nDer Vorgang wird fortgesetzt!\n\n" + sFolder);
						}

						// The raw inputs are stored before the part number is trimmed, so the
						// start page is later refilled with exactly what was typed.
						FormManager.Instance.LastIdentCode = sIdentCode;
						FormManager.Instance.LastPart = sPartNumber;

						if (!string.IsNullOrEmpty(sPartNumber))
						{
							// E.g. "  Los 3 " is trimmed to "Los 3" and then cut to "3"; only a
							// leading "los " with one space is stripped.
							sPartNumber = sPartNumber.Trim();
							if (sPartNumber.StartsWith("los ", StringComparison.OrdinalIgnoreCase))
							{
								sPartNumber = sPartNumber.Substring(4);
							}
						}

						if (Client.Properties.Settings.Default.DefaultFolder.Length >= 150)
						{
							MessageBoxFactory.ShowWarningBox("Achtung", string.Format("Der Pfad zu den Ergebnisdateien ist sehr lang. Deswegen können sie hier evtl. nicht entpackt werden.\nDer Vorgang wird fortgesetzt!\n\n{0}", Client.Properties.Settings.Default.DefaultFolder));
						}

						try
						{
							ti = TenderInfo.CreateFromFolder(sFolder, Client.Properties.Settings.Default.DefaultFolder, sIdentCode, sPartNumber);
						}
						catch (Exception ex)
						{
							// A failure while reading the folder is reported and ends the
							// handling, so the main manager's tender is left as it was.
							MessageBoxFactory.ShowErrorBox("Fehler beim Lesen der Vergabe", "Fehler: " + ex.Message);
							return;
						}
					}
					else
					{
						// Create tender from file ...
						string sFilename = parseData["filename"];
						if (string.IsNullOrEmpty(sFilename))
						{
							MessageBoxFactory.ShowErrorBox("Fehler", "Bitte eine Datei auswählen!");
							return;
						}
						else
						{
							// A file name starting with "archiv_d" (any case) is rejected before a
							// tender is created.
							if (Path.GetFileName(sFilename).StartsWith("archiv_d", StringComparison.InvariantCultureIgnoreCase))
							{
								MessageBoxFactory.ShowErrorBox("Fehler", "Fehler: Die Angebote müssen erst aus dem Archiv extrahiert werden.");
								return;
							}
						}
						ti = TenderInfo.Create(sFilename, Client.Properties.Settings.Default.DefaultFolder);
					}

					if (!MainManager.Instance.SetTender(ti))
					{
						MessageBoxFactory.ShowErrorBox("Fehler", "Konnte Verfahren nicht setzen!");
					}
					else
					{
						#region Download

						// Download and decryption run back to back: the state is read again after
						// DoDownload, so a download that ends in Downloaded goes straight on to
						// decryption. A tender that is already Downloaded skips the download.
						if (MainManager.Instance.State == MainManager.States.NoFiles)
						{
							try
							{
								MainManager.Instance.DoDownload();
							}
							catch (Exception ex)
							{
								MessageBoxFactory.ShowErrorBox("Fehler beim Download", "Fehler: " + ex.Message);
								return;
							}
						}

						#endregion

						#region Decryption

						if (MainManager.Instance.State == MainManager.States.Downloaded)
						{
							try
							{
								MainManager.Instance.DoDecryption();
							}
							catch (Exception ex)
							{
								MessageBoxFactory.ShowErrorBox("Fehler bei Entschlüsselung", "Fehler: " + ex.Message);
								return;
							}
						}

						#endregion
					}
				}
			}
		}
	}
}
