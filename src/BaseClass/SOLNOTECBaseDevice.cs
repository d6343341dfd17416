/*
 * The devices that a driver announces: each names itself through ToString, which a driver compares
 * before and after an update. A relay switches, and a sensor reads a temperature.
 */
using System;

namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// ToString joins Manufacturer, Model and ID with single spaces, so "M", "T" and "7" give "M T
	/// 7", and a device still at its empty defaults gives two spaces. Name and isAvailable take no
	/// part in it, so a change to only these leaves ToString the same.
	/// </summary>
	public class SOLNOTECBaseDevice {
		public Action<string> onConsole;

		string   _id = string.Empty;
		string   _name = string.Empty;
		string   _manufacturer = string.Empty;
		string   _model = string.Empty;
		bool     _available = true;

		public string ID {
			get { return _id; }
			protected set { _id = value; }
		}
		/// <summary>
		/// Unlike ID, Manufacturer and Model, Name can be set by any caller, and the example
		/// program finds a zone by comparing it with Name exactly.
		/// </summary>
		public string Name {
			get { return _name; }
			set { _name = value; }
		}
		public string Manufacturer {
			get { return _manufacturer; }
			protected set { _manufacturer = value; }
		}
		public string Model {
			get { return _model; }
			protected set { _model = value; }
		}
		public bool isAvailable {
			get { return _available; }
			set { _available = value; }
		}
		public override string ToString() {
			return string.Format( "{0} {1} {2}", Manufacturer, Model, ID );
		}
	}

	/// <summary>
	/// The switch methods only report through onConsole and never change isOn, which starts false.
	/// </summary>
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice {
		bool     _on = false;

		public bool isOn {
			get { return _on; }
			protected set { _on = value; }
		}
		public virtual void setOn() {
			onConsole?.Invoke( "SOLNOTECRelayDevice.setOn()" );
		}
		public virtual void setOff() {
			onConsole?.Invoke( "SOLNOTECRelayDevice.setOff()" );
		}
		public virtual void setClose() {
			onConsole?.Invoke( "SOLNOTECRelayDevice.setClose()" );
		}
		public virtual void setOpen() {
			onConsole?.Invoke( "SOLNOTECRelayDevice.setOpen()" );
		}
	}

	/// <summary>
	/// A new sensor reads as writable, Celsius and without a temperature, with a value of 0.
	/// </summary>
	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice {
		bool     _readOnly = false;
		bool     _hasTemperature = false;
		bool     _celsius = true;
		double   _temperature = 0;

		public bool isReadOnly {
			get { return _readOnly; }
			protected set { _readOnly = value; }
		}
		public bool hasTemperature {
			get { return _hasTemperature; }
			protected set { _hasTemperature = value; }
		}
		public bool isCelsius {
			get { return _celsius; }
			protected set { _celsius = value; }
		}
		public double temperature {
			get { return _temperature; }
			protected set { _temperature = value; }
		}
	}
}
