namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which one entry at most is current: setting one releases the one before.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number)
            : base(owner, coverType, join, item, number)
        {
        }

        // "" before any entry was set.
        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
        }
    }
}
