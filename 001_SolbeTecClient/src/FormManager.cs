/*
 * Keeps one process-wide list of form entries that the client can show. Reading Instance first
 * builds the manager through the nested LazyInstance; its constructor registers a start page and a
 * help page only when their HTML files exist in the data directory. GetForms sorts the list and
 * returns the stored collection itself, and Add and Remove re-sort after each change.
 * LastIdentCode and LastPart are shared strings held on the same instance, starting empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SolbeTec.Client.Helper;
using SolbeTec.Library.Entities;


namespace SolbeTec.Client
{
    public class FormManager
    {
        #region Singleton
        internal static FormManager Instance
        {
            get
            {
                return LazyInstance.InternalInstance;
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        private class LazyInstance
        {
            #region static members
            internal static readonly FormManager InternalInstance = new FormManager();

            /// <summary>
            /// The empty static constructor stops the runtime from initializing InternalInstance
            /// early, so the manager is built only when Instance is first read.
            /// </summary>
            static LazyInstance()
            {
            }
            #endregion
        }
        #endregion

        #region public members
        public string LastIdentCode { get; set; } = string.Empty;

        public string LastPart { get; set; } = string.Empty;
        #endregion


        #region properties
        private FormInfoCollection Forms { get; } = new FormInfoCollection();
        #endregion

        #region constructor
        private FormManager()
        {
            // Any failure while checking files or reading titles is discarded, leaving Forms with
            // whatever was added before the error, possibly nothing.
            try
            {
                Initialize();
            }
            catch (Exception) { }
        }
        #endregion


        #region private members
        private void Initialize()
        {
            // The pages lie beside the executable, whatever the working directory.
            string path = Path.Combine(Deployment.GetDataDirectory(), "Pages", "Start.htm");
            // If the page file is missing, no entry of that type is added, and Find then returns
            // null for it.
            if (File.Exists(path))
            {
                FormInfo item = new FormInfo(FormType.StartPage)
                {
                    Title = CodeBehindLanguageManager.Instance["Form_Start_Title"],
                    Description = CodeBehindLanguageManager.Instance["Form_Start_Description"],
                    LocalUri = path
                };
                this.Forms.Add(item);
            }

            path = Path.Combine(Deployment.GetDataDirectory(), "Pages", "help.htm");
            if (File.Exists(path))
            {
                FormInfo item = new FormInfo(FormType.Help)
                {
                    Title = CodeBehindLanguageManager.Instance["Form_Help_Title"],
                    Description = CodeBehindLanguageManager.Instance["Form_Help_Description"],
                    LocalUri = path
                };
                this.Forms.Add(item);
            }
        }
        #endregion

        #region public members
        /// <summary>
        /// Callers get the live collection, so changes they make to it also change the manager's
        /// list.
        /// </summary>
        public static FormInfoCollection GetForms()
        {
            Instance.Forms.Sort();

            return Instance.Forms;
        }

        /// <summary>
        /// Returns the first match in the current order, so with duplicate types the later entries
        /// are never found.
        /// </summary>
        public FormInfo Find(FormType formType)
        {
            FormInfo result = null;
            foreach (FormInfo item in Forms)
            {
                if (item.Type == formType)
                {
                    result = item;
                    break;
                }
            }
            return result;
        }

        public void Add(FormInfo formInfo)
        {
            Add(formInfo, true);
        }

        public void Remove(FormInfo formInfo)
        {
            Remove(formInfo, true);
        }

        /// <summary>
        /// Removes only the first entry of that type and does nothing when none exists.
        /// </summary>
        public void Remove(FormType formType)
        {
            FormInfo item = Find(formType);
            if (item != null)
            {
                Remove(item);
            }
        }

        /// <summary>
        /// The public overloads always pass true, so every public change leaves the list sorted.
        /// </summary>
        private void Add(FormInfo item, bool sort)
        {
            this.Forms.Add(item);
            if (sort)
            {
                this.Forms.Sort();
            }
        }

        private void Remove(FormInfo item, bool sort)
        {
            this.Forms.Remove(item);
            if (sort)
            {
                this.Forms.Sort();
            }
        }
        #endregion
    }
}
