/*
 * A device whose list of buttons the extension UI shows, with the settings that list is built from.
 */
namespace SOLNOTEC.BaseClass {
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
		readonly SOLNOTECListButtonsSettings _settings = new SOLNOTECListButtonsSettings();

		public SOLNOTECListButtonsSettings Settings { get { return _settings; } }
	}

	public class SOLNOTECListButtonsSettings {
		string   _coverType = string.Empty;

		public string coverType {
			get { return _coverType; }
			set { _coverType = value; }
		}
	}
}
