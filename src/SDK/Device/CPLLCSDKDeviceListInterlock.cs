/*
 * Makes a device button list whose list is an interlock extension list, and passes that list's
 * current value and mode through to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"Device<{Name}>:button list<{item}[{number}]> is created");

            return new CPLLCSDKExtensionUIListInterlock(Key, _device.coverType, 100, item, number);
        }

        /// <summary>
        /// Empty when the inherited list is not an interlock list or its Current is null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            // The message is logged even when the cast below fails and the mode is not applied.
            onConsole?.Invoke("Device<" + Name + ">:button list interlock is set with [" + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
