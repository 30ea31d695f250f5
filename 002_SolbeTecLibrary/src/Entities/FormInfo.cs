/*
 * Describes a form by type, title, description and two URI strings, and orders forms by FormType
 * value first, then by Title.
 */
using System;

namespace SolbeTec.Library.Entities
{
    #region FormInfo


    public class FormInfo : IComparable, IComparable<FormInfo>
    {
        #region Constructor

        /// <summary>
        /// A parameterless instance starts as FormType.Unknown (0), which sorts before every other
        /// type.
        /// </summary>
        public FormInfo()
            : this(FormType.Unknown)
        {
        }

        public FormInfo(FormType type)
        {
            Type = type;
        }

        #endregion Constructor

        #region Properties

        public FormType Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string LocalUri { get; set; }

        public string RemoteUri { get; set; }

        #endregion Properties

        #region IComparer Member

        public int CompareTo(object obj)
        {
            if (obj is FormInfo)
            {
                return CompareTo(obj as FormInfo);
            }
            // Both null and non-FormInfo arguments end here.
            throw new ArgumentException(@"");
        }

        public int CompareTo(FormInfo other)
        {
            var result = 0;

            if ((result = Type.CompareTo(other.Type)) == 0)
            {
                // Titles are consulted only when the types tie, using culture-sensitive string
                // comparison; this instance's Title must then be non-null.
                result = Title.CompareTo(other.Title);
            }
            return result;
        }

        #endregion
    }


    #endregion FormInfo
}
