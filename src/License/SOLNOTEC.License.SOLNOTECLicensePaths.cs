namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        // The bundles a licence can be sold in.
        public static readonly string[] cBundles = { "LIGHTING", "CLIMATE", "HOME" };
    }
}
