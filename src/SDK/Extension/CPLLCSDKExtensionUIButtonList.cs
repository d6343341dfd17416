/*
 * A list of number buttons for item, named item 1 to item number, shown in the controller's
 * extension UI. The interlock list lets one entry at a time be selected.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
    {
    public class CPLLCSDKExtensionUIButtonList
        {
        protected readonly List<string> buttons = new List<string>();

        /// <summary>
        /// The owner, the cover type and the size given before item are for the controller's UI;
        /// the list itself reads none of them.
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
            {
            for (int i = 1; i <= number; i++) buttons.Add(item + " " + i);
            }
        }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
        {
        private string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number) : base(owner, coverType, size, item, number) { }

        /// <summary>
        /// Empty while no entry is selected.
        /// </summary>
        public string Current { get { return current; } }

        /// <summary>
        /// Selecting an entry unselects the one before; a mode that names no entry leaves the
        /// selection as it is.
        /// </summary>
        public void setMode(string mode)
            {
            if (buttons.Contains(mode)) current = mode;
            }
        }
    }
