using System;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown as a list of buttons. The list comes from newList, which a subclass
    /// overrides to supply another kind of list.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string>? onConsole;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device;
        protected SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        public SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice getDevice() => device;

        public ICPLLCOwner getDeviceOwner() => owner;

        public CPLLCSDKDeviceType getDeviceType() => new CPLLCSDKDeviceType(device.GetType().Name);

        protected virtual SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList(owner, getDeviceType().coverType, 0, item, number);
        }
    }

    /// <summary>
    /// A device's type, with the cover its list is shown under.
    /// </summary>
    public class CPLLCSDKDeviceType
    {
        public readonly string coverType;

        public CPLLCSDKDeviceType(string coverType) => this.coverType = coverType;
    }
}
