using System.Collections.Generic;

namespace SolbeTec.Client.Controls
{
    /// <summary>
    /// The offer entry.
    /// </summary>
    public class OfferEntry
    {
        public string Name { get; set; }
        /// <summary>
        /// Files holds integer values for the offer; no items exist until the list is assigned.
        /// </summary>
        public List<int> Files { get; set; }
    }

    /// <summary>
    /// The company entry.
    /// </summary>
    public class CompanyEntry
    {
        /// <summary>
        /// The name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The offers.
        /// </summary>
        public List<OfferEntry> Offers { get; set; }
    }

    /// <summary>
    /// The part entry.
    /// </summary>
    public class PartEntry
    {
        /// <summary>
        /// The name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The companies.
        /// </summary>
        public List<CompanyEntry> Companies { get; set; }
    }
}
