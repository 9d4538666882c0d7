namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The list of number buttons for one item, shown under coverType.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string coverType;
        protected readonly int join;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int join, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType;
            this.join = join;
            this.item = item;
            this.number = number;
        }
    }
}
