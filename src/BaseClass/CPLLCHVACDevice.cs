/*
 * The base of a heating and cooling device: its setpoints with their limits, its current state,
 * and the tables of modes it offers, each from display name to hub value. The commands are
 * overridden by a device that can send them.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// Each setter stores its value as given: nothing keeps value between min and max or step above
	/// zero, so a fresh setpoint reads 0 for min, max and value, with a step of 1.
	/// </summary>
	public class CPLLCSetPoint {
		double   _min = 0;
		double   _max = 0;
		double   _step = 1;
		double   _value = 0;

		public double min {
			get { return _min; }
			set { _min = value; }
		}
		public double max {
			get { return _max; }
			set { _max = value; }
		}
		public double step {
			get { return _step; }
			set { _step = value; }
		}
		public double value {
			get { return _value; }
			set { _value = value; }
		}
	}

	public class CPLLCHVACDevice : SOLNOTECBaseDevice {
		/// <summary>
		/// The setpoints and mode tables are readonly and exposed by getter only, so callers and
		/// derived devices change their contents but never swap the objects, and a reference taken
		/// once stays live.
		/// </summary>
		readonly CPLLCSetPoint                _heat       = new CPLLCSetPoint();
		readonly CPLLCSetPoint                _cool       = new CPLLCSetPoint();
		readonly CPLLCSetPoint                _auto       = new CPLLCSetPoint();
		/// <summary>
		/// The tables use the default string comparer, so display names match case for case, and
		/// adding a name already present throws.
		/// </summary>
		readonly Dictionary<string,string>    _modes      = new Dictionary<string,string>();
		readonly Dictionary<string,string>    _fanModes   = new Dictionary<string,string>();
		readonly Dictionary<string,string>    _smartModes = new Dictionary<string,string>();

		/// <summary>
		/// Until a derived device sets them, callers read these starting values: no thermostat, no
		/// sync, centigrade, two setpoints, temperatures of 0, empty modes and off.
		/// </summary>
		bool     _hasThermostat = false;
		bool     _hasSync = false;
		bool     _centigrade = true;
		bool     _singleSetPoint = false;
		double   _currentTemp = 0;
		double   _floorTemp = 0;
		bool     _hasFloorTemp = false;
		string   _currentMode = string.Empty;
		string   _currentFanMode = string.Empty;
		string   _currentSmart = string.Empty;
		string   _acMode = string.Empty;
		bool     _on = false;

		public CPLLCSetPoint heat { get { return _heat; } }
		public CPLLCSetPoint cool { get { return _cool; } }
		public CPLLCSetPoint auto { get { return _auto; } }
		public Dictionary<string,string> modes { get { return _modes; } }
		public Dictionary<string,string> fanModes { get { return _fanModes; } }
		public Dictionary<string,string> smartModes { get { return _smartModes; } }
		/// <summary>
		/// The protected setters let only this class and derived devices change the state; any
		/// other caller can only read it.
		/// </summary>
		public bool hasThermostat {
			get { return _hasThermostat; }
			protected set { _hasThermostat = value; }
		}
		public bool hasSync {
			get { return _hasSync; }
			protected set { _hasSync = value; }
		}
		public bool isCentigrade {
			get { return _centigrade; }
			protected set { _centigrade = value; }
		}
		public bool useSingleSetPoint {
			get { return _singleSetPoint; }
			protected set { _singleSetPoint = value; }
		}
		public double currentTemp {
			get { return _currentTemp; }
			protected set { _currentTemp = value; }
		}
		public double floorTemp {
			get { return _floorTemp; }
			protected set { _floorTemp = value; }
		}
		public bool hasFloorTemp {
			get { return _hasFloorTemp; }
			protected set { _hasFloorTemp = value; }
		}
		public string currentMode {
			get { return _currentMode; }
			protected set { _currentMode = value; }
		}
		public string currentFanMode {
			get { return _currentFanMode; }
			protected set { _currentFanMode = value; }
		}
		public string currentSmart {
			get { return _currentSmart; }
			protected set { _currentSmart = value; }
		}
		public string acMode {
			get { return _acMode; }
			protected set { _acMode = value; }
		}
		public bool isOn {
			get { return _on; }
			protected set { _on = value; }
		}

		/// <summary>
		/// These commands send nothing here; each only reports its name and argument through
		/// onConsole when one is assigned, and leaves every setpoint and current value unchanged.
		/// </summary>
		public virtual void sendModeCommand( string mode ) {
			onConsole?.Invoke( "CPLLCHVACDevice.sendModeCommand(" + mode + ")" );
		}
		public virtual void sendFanCommand( string command ) {
			onConsole?.Invoke( "CPLLCHVACDevice.sendFanCommand(" + command + ")" );
		}
		public virtual void sendSmartCommand( string command ) {
			onConsole?.Invoke( "CPLLCHVACDevice.sendSmartCommand(" + command + ")" );
		}
		/// <summary>
		/// The temperature is joined into the text with the current culture, so 21.5 may print as
		/// "21,5" where the decimal sign is a comma.
		/// </summary>
		public virtual void setHeatTemp( double temp ) {
			onConsole?.Invoke( "CPLLCHVACDevice.setHeatTemp(" + temp + ")" );
		}
		public virtual void setCoolTemp( double temp ) {
			onConsole?.Invoke( "CPLLCHVACDevice.setCoolTemp(" + temp + ")" );
		}
		public virtual void setAutoTemp( double temp ) {
			onConsole?.Invoke( "CPLLCHVACDevice.setAutoTemp(" + temp + ")" );
		}
		public virtual void sync() {
			onConsole?.Invoke( "CPLLCHVACDevice.sync()" );
		}
	}
}
