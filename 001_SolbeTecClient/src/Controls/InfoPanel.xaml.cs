using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolbeTec.Client.Helper;
using System.Deployment.Application;

namespace SolbeTec.Client.Controls
{
    public partial class InfoPanel : UserControl
    {
        #region Constructor
        public InfoPanel()
        {
            this.InitializeComponent();

            this.Initialize();
        }
        #endregion

        /// <summary>
		/// Initialize all values
		/// </summary>
		private void Initialize()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // When network deployed, the text shows the four-part deployment version followed
                // by the assembly version; otherwise only the assembly version is shown.
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                this.tblApplicationCaption.Text = Client.Language.MainWindow_Title;

				if (ApplicationDeployment.IsNetworkDeployed)
					this.tblApplicationVersion.Text = string.Format("Version {0} (Build {1})", ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString(4), assemblyName.Version);
				else
					this.tblApplicationVersion.Text = string.Format("Version (Build {0})", assemblyName.Version);


                this.tblApplicationCopyright.Text = GetAttributeValue<AssemblyCopyrightAttribute, string>("Copyright");
            }
        }

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
            Hyperlink hyperlink = sender as Hyperlink;
			if (null != hyperlink)
			{
				// ErrorDialog makes the shell show its own error dialog if the link cannot be
				// opened.
				Process.Start(new ProcessStartInfo { FileName = hyperlink.NavigateUri.AbsoluteUri, ErrorDialog = true });
			}
		}

		private void btUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Outside a network deployment the button does nothing.
			if (ApplicationDeployment.IsNetworkDeployed)
			{
				UpdateCheckInfo info = null;
				ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

				try
				{
					info = ad?.CheckForDetailedUpdate();
				}
				catch (DeploymentDownloadException dde)
				{
					MessageBoxFactory.ShowErrorBox
					(
						CodeBehindLanguageManager.Instance["Update_DownloadError_Title"],
						CodeBehindLanguageManager.Instance["Update_DownloadError_Text"] + dde.Message
					);
					return;
				}
				catch (InvalidDeploymentException ide)
				{
					MessageBoxFactory.ShowErrorBox
					(
						CodeBehindLanguageManager.Instance["Update_DeploymentError_Title"],
						CodeBehindLanguageManager.Instance["Update_DeploymentError_Text"] + ide.Message
					);
					return;
				}
				catch (InvalidOperationException ioe)
				{
					MessageBoxFactory.ShowErrorBox
					(
						CodeBehindLanguageManager.Instance["Update_ClickOnceError_Title"],
						CodeBehindLanguageManager.Instance["Update_ClickOnceError_Text"] + ioe.Message
					);
					return;
				}

				// https://docs.microsoft.com/de-de/dotnet/framework/deployment/how-to-check-for-application-updates-manually
				if (null == info || !info.UpdateAvailable)
				{
					MessageBoxFactory.ShowInfoBox
					(
						CodeBehindLanguageManager.Instance["Update_NoUpdate_Title"],
						CodeBehindLanguageManager.Instance["Update_NoUpdate_Text"]
					);
					return;
				}

				// An optional update asks with OK and Cancel, defaulting to OK, and stops unless
				// OK is chosen; a required update only informs the user and then proceeds.
				if (!info.IsUpdateRequired)
				{
					MessageBoxResult result = MessageBoxFactory.ShowInfoBox
					(
						CodeBehindLanguageManager.Instance["Update_Start_Title"],
						CodeBehindLanguageManager.Instance["Update_Start_Text"],
						MessageBoxButton.OKCancel, MessageBoxResult.OK
					);
					if (MessageBoxResult.OK != result)
					{
						return;
					}
				}
				else
				{
					MessageBoxFactory.ShowInfoBox
					(
						CodeBehindLanguageManager.Instance["Update_Mandatory_Title"],
						CodeBehindLanguageManager.Instance["Update_Mandatory_Text"]
					);
				}

				try
				{
					// After a successful install, Restart starts a new instance and Exit(0) ends
					// this process so the new version takes over.
					ad.Update();
					MessageBoxFactory.ShowInfoBox
					(
						CodeBehindLanguageManager.Instance["Update_Ok_Title"],
						CodeBehindLanguageManager.Instance["Update_Ok_Text"]
					);
					System.Windows.Forms.Application.Restart();
					Environment.Exit(0);
				}
				catch (DeploymentDownloadException dde)
				{
					MessageBoxFactory.ShowErrorBox
					(
						CodeBehindLanguageManager.Instance["Update_DownloadError_Title"],
						CodeBehindLanguageManager.Instance["Update_DownloadError_Text"] + dde.Message
					);
				}
			}
		}


		#region Private Helper

		/// <summary>
		/// Returns the first attribute of type T declared directly on the executing assembly,
		/// without inherited ones.
		/// </summary>
		private static T GetAttribute<T>() where T : Attribute
        {
            return Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false)[0] as T;
        }

        private static TS GetAttributeValue<T, TS>(string property) where T : Attribute
        {
            TS result = default(TS);
            T attribute = GetAttribute<T>();
            if (null != attribute)
            {
                PropertyInfo pi = typeof(T).GetProperty(property);
                if (pi != null)
                {
                    result = (TS)pi.GetValue(attribute, null);
                }
            }
            return result;
        }
        #endregion
    }
}
