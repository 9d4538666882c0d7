/*
 * Holds the five text parts of one licence entry name, and whether the name parsed as an entry.
 */
namespace SOLNOTEC.License
{
    // ======================================================================
    //   One licence entry name taken apart by SOLNOTECLicenseFiles.parse.
    // ======================================================================
    public class SkuKey
    {
        public string sku = "";
        public string key = "";
        public string id = "";
        public string version = "";
        public string bundle = "";
        /// <summary>
        /// False for a name that is no entry, such as a loose file name.
        /// </summary>
        public bool isEntry;
    }
}
