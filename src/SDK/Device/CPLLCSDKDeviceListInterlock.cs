/*
 * Builds its panel list as an interlock list, reports the selected entry, and passes mode changes
 * to that list, logging both to the console.
 */
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
    {
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
        {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        /// <summary>
        /// Logs first, then builds the list from the owner, the settings' coverType, item and
        /// number.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
            onConsole?.Invoke("[" + getDevice().Name + ": List Interlock for " + item + ". Buttons: " + number);
            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getSettings().coverType, 100, item, number);
            }

        /// <summary>
        /// Empty when _list is not an interlock list or has no current entry.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        /// <summary>
        /// If _list is not an interlock list, only the log message happens.
        /// </summary>
        public void setMode(string mode)
            {
            onConsole?.Invoke(CrestronEnvironment.NewLine + "[" + getDevice().Name + ": set mode for " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
            }
        }
    }
