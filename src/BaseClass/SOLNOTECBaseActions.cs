/*
 * The base of a hub driver: the callbacks it reports through and the hub's state. A derived
 * driver sets the state and invokes the callbacks; the caller assigns them and may change
 * pollingSeconds before Link.
 */
using System;

namespace SOLNOTEC.BaseClass {
	public class SOLNOTECBaseActions : IDisposable {
		public Action<string>                onConsole;
		public Action<string,Exception>      onException;
		public Action                        onBegin;
		public Action                        onEnd;
		public Action<SOLNOTECBaseDevice>    onAdd;
		public Action<SOLNOTECBaseDevice>    onUpdate;
		public Action<string>                onError;
		public Action                        onInvalidIP;
		public Action                        onInvalidToken;

		bool     _linked = false;
		bool     _online = false;
		int      _pollingSeconds = 10;
		string   _mac = string.Empty;
		string   _model = string.Empty;
		string   _firmwareVersion = string.Empty;

		public bool isLinked {
			get { return _linked; }
			protected set { _linked = value; }
		}
		public bool isOnline {
			get { return _online; }
			protected set { _online = value; }
		}
		public int pollingSeconds {
			get { return _pollingSeconds; }
			set { _pollingSeconds = value; }
		}
		public string MAC {
			get { return _mac; }
			protected set { _mac = value; }
		}
		public string Model {
			get { return _model; }
			protected set { _model = value; }
		}
		public string FirmwareVersion {
			get { return _firmwareVersion; }
			protected set { _firmwareVersion = value; }
		}

		public virtual void Dispose() {
			onConsole?.Invoke("SOLNOTECBaseActions.Dispose()");
		}
	}
}
