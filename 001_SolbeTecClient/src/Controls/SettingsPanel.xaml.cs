/*
 * Lets the user edit the default folder and the view-switch setting, keeping pending values in a
 * field and in the radio buttons until OK writes them to the settings or Cancel reloads them. Any
 * edit sets the changed flag, whose setter refreshes the buttons. Main-manager state changes also
 * refresh them, disabling OK and Cancel while downloading or decrypting. An initialization flag
 * keeps radio-button events raised while loading from counting as edits.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SolbeTec.Client.Helper;
using SolbeTec.Library.Entities;

namespace SolbeTec.Client.Controls
{
	/// <summary>
	/// Interaktionslogik für SettingsPanel.xaml
	/// </summary>
	public partial class SettingsPanel : UserControl
	{
		/// <summary>
		/// _isChanged marks unsaved edits; _initializing suppresses RadioButton_Checked while
		/// values are loaded in Initialize.
		/// </summary>
		private bool _isChanged, _initializing;
		private string _defaultFolder;

		/// <summary>
		/// Every assignment refreshes the view, so OK and Cancel follow the flag at once.
		/// </summary>
		private bool IsChanged
		{
			get => this._isChanged;
			set
			{
				this._isChanged = value;
				UpdateView(MainManager.Instance.State);
			}
		}

		#region Constructor
		public SettingsPanel()
		{
			this.InitializeComponent();

			this.Initialize();
		}
		#endregion

		#region Initialize
		protected void Initialize()
		{
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				// Registers default English texts for the state descriptions and the folder
				// dialog, which are later read by key.
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Unknown", "Select a file on the download tab.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_NoFiles", "Start the download on the download tab.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Downloading", "Download is in progress.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Downloaded", "Start the decryption on the decryption tab.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Decrypting", "Decryption is in progress.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Decrypted", "All files are loaded and decrypted.");
				CodeBehindLanguageManager.Instance.Add("Settings_Description_Default", "Unknown state was detected.");

				CodeBehindLanguageManager.Instance.Add("Settings_Dialog_DefaultFolder_Text", "Please select a new defaut folder.");

				// Loading the values sets radio buttons, which raises Checked; the flag keeps that
				// from marking the panel changed, and finally clears it even if loading throws.
				this._initializing = true;
				try
				{
					MainManager.Instance.StateChanged += new EventHandler<StateChangedEventArgs>(MainManager_StateChanged);
					UpdateView(MainManager.Instance.State);
					UpdateValues();
				}
				finally
				{
					this._initializing = false;
				}
			}
		}

		/// <summary>
		/// Update translated values and labels
		/// </summary>
		private void UpdateValues()
		{
			// The pending folder is kept apart from the settings until OK; the text box shows its
			// Get() form.
			this._defaultFolder = Client.Properties.Settings.Default.DefaultFolder;
			this.tbDefaultFolder.Text = this._defaultFolder.Get();

			// The stored integer is cast to FormType, and any value other than Overview or Report
			// checks rbNone.
			switch ((FormType)Client.Properties.Settings.Default.SwitchView)
			{
				case FormType.Overview:
					this.rbOverview.IsChecked = true;
					break;
				case FormType.Report:
					this.rbReport.IsChecked = true;
					break;
				case FormType.Unknown:
				default:
					this.rbNone.IsChecked = true;
					break;
			}
		}
		#endregion

		#region Events from MainManager

		/// <summary>
		/// Update view based on MainManager state
		/// </summary>
		/// <param name="state"></param>
		private void UpdateView(MainManager.States state)
		{
			// During Downloading and Decrypting both buttons are disabled regardless of pending
			// edits; in every other state they are enabled only while IsChanged is true.
			switch (state)
			{
				case MainManager.States.Unknown:
					this.tblOperation.Text = string.Empty;
					this.btOk.IsEnabled = this.IsChanged;
					this.btCancel.IsEnabled = this.IsChanged;
					break;
				case MainManager.States.NoFiles:
					this.tblOperation.Text = string.Empty;
					this.btOk.IsEnabled = this.IsChanged;
					this.btCancel.IsEnabled = this.IsChanged;
					break;
				case MainManager.States.Downloading:
					this.tblOperation.Text = CodeBehindLanguageManager.Instance["Settings_Description_Downloading"];
					this.btOk.IsEnabled = false;
					this.btCancel.IsEnabled = false;
					break;
				case MainManager.States.Downloaded:
					this.tblOperation.Text = string.Empty;
					this.btOk.IsEnabled = this.IsChanged;
					this.btCancel.IsEnabled = this.IsChanged;
					break;
				case MainManager.States.Decrypting:
					this.tblOperation.Text = CodeBehindLanguageManager.Instance["Settings_Description_Decrypting"];
					this.btOk.IsEnabled = false;
					this.btCancel.IsEnabled = false;
					break;
				case MainManager.States.Decrypted:
					this.tblOperation.Text = string.Empty;
					this.btOk.IsEnabled = this.IsChanged;
					this.btCancel.IsEnabled = this.IsChanged;
					break;
				default:
					this.tblOperation.Text = string.Empty;
					this.btOk.IsEnabled = this.IsChanged;
					this.btCancel.IsEnabled = this.IsChanged;
					break;
			}
		}

		/// <summary>
		/// Called when MainManager state changes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void MainManager_StateChanged(object sender, StateChangedEventArgs e)
		{
			UpdateView(e.State);
		}
		#endregion

		#region Private Methods

		private void btBrowseFolder_Click(object sender, RoutedEventArgs e)
		{
			// Only OK in the dialog replaces the pending folder and marks a change; the dialog is
			// owned by this panel's window handle.
			using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
			{
				fbd.Description = CodeBehindLanguageManager.Instance["Settings_Dialog_DefaultFolder_Text"];
				fbd.RootFolder = Environment.SpecialFolder.Desktop;
				fbd.SelectedPath = Client.Properties.Settings.Default.DefaultFolder;
				fbd.ShowNewFolderButton = true;

				IntPtr handle = (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource).Handle;
				if (System.Windows.Forms.DialogResult.OK == fbd.ShowDialog(new DialogOwner(handle)))
				{
					this._defaultFolder = fbd.SelectedPath;
					this.tbDefaultFolder.Text = this._defaultFolder.Get();
					this.IsChanged = true;
				}
			}
		}

		/// <summary>
		/// Marks a change only when the new check state differs from the saved DecryptAfterDownload
		/// value.
		/// </summary>
		private void chkbAutoDecrypt_Checked(object sender, RoutedEventArgs e)
		{
			if (!Client.Properties.Settings.Default.DecryptAfterDownload)
			{
				this.IsChanged = true;
			}
		}
		private void chkbAutoDecrypt_Unchecked(object sender, RoutedEventArgs e)
		{
			if (Client.Properties.Settings.Default.DecryptAfterDownload)
			{
				this.IsChanged = true;
			}
		}

		/// <summary>
		/// If no radio button is checked, SwitchView keeps its old value.
		/// </summary>
		private void btOk_Click(object sender, RoutedEventArgs e)
		{
			Client.Properties.Settings.Default.DefaultFolder = this._defaultFolder;

			if (this.rbNone.IsChecked == true)
			{
				Client.Properties.Settings.Default.SwitchView = (int)FormType.Unknown;
			}
			else if (this.rbOverview.IsChecked == true)
			{
				Client.Properties.Settings.Default.SwitchView = (int)FormType.Overview;
			}
			else if (this.rbReport.IsChecked == true)
			{
				Client.Properties.Settings.Default.SwitchView = (int)FormType.Report;
			}

			Client.Properties.Settings.Default.Save();
			// UpdateValues can check a radio button and raise Checked with _initializing false,
			// which sets IsChanged; clearing the flag afterwards must stay in this order.
			UpdateValues();

			this.IsChanged = false;
		}

		private void btCancel_Click(object sender, RoutedEventArgs e)
		{
			// Discards pending edits by reloading from the settings, and clears the flag
			// afterwards for the same reason as in OK.
			UpdateValues();
			IsChanged = false;
		}

		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (sender is RadioButton)
			{
				RadioButton rb = sender as RadioButton;
				// Only a check made after initialization counts as an edit; unchecks are ignored,
				// since the newly checked button reports the change.
				if (!this._initializing && rb.IsChecked == true)
				{
					this.IsChanged = true;
				}
			}
		}
		#endregion
	}
}
