/*
 * Builds the interface button list for a list-of-buttons device. The constructor copies Name,
 * keeps item as Key, then calls the overridable newList, which by default adds the device's
 * coverType and a size of 100.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown as a list of buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        public string Name { get; private set; }
        public string Key { get; private set; }

        protected readonly SOLNOTECListButtonsDevice _device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _device = device;
            Name = device.Name;
            Key = item;
            // This call comes last, so an override sees _device and Key already set, but not what
            // a subclass constructor body assigns.
            _list = newList(item, number);
        }

        /// <summary>Build the button list of the device.</summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Key, _device.coverType, 100, item, number);
        }
    }
}
