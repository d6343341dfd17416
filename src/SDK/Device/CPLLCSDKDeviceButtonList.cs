/*
 * Keeps the owner and the device of a button list, then builds the list through newList, which a
 * derived class overrides to build another kind of list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
    {
    public class CPLLCSDKDeviceButtonList
        {
        public Action<string> onConsole;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        protected CPLLCSDKExtensionUIButtonList _list;

        /// <summary>
        /// The owner and the device are kept first, because newList reads them.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
            }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
            onConsole?.Invoke("[" + getDevice().Name + ": List for " + item + ". Buttons: " + number);
            return new CPLLCSDKExtensionUIButtonList(getOwner(), getSettings().coverType, 100, item, number);
            }

        public ICPLLCOwner getOwner() { return owner; }
        public SOLNOTECListButtonsDevice getDevice() { return device; }
        public SOLNOTECListButtonsSettings getSettings() { return device.Settings; }
        }
    }
