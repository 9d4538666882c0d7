/*
 * A button-list device whose list is created as an interlock list extension; it exposes that
 * list's current value and mode setting by casting the inherited _list field.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) 
		{
        }

        override protected SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceListInterlock.newExtension {this.getDevice().Name} {item} {number}");
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(this.getDeviceOwner(), this.getDeviceType().coverType, 100, item, number);
        }
        public string Current
        {
            get {
				// Returns an empty string when _list is null or is not an interlock list, so
				// callers never get null.
				return (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; 
			}
        }
        public void setMode(string mode)
        {
            // If _list is not an interlock list, the mode is only logged and has no other effect.
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock.setMode " + this.getDevice().Name + " MODE = " + mode);
            (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
