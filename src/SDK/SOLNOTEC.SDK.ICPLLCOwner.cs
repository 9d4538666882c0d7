namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The owner of SDK devices and their lists; the host hands it in.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
