/*
 * Represents one hub zone as an HVAC device. The constructor fixes the model, the mode style and
 * the setpoint limits. ws copies each status object from the driver into the base-class
 * properties, and the send and set methods turn user requests into driver commands. Temperatures
 * are held twice: raw values in the hub's unit (heatApi, coolApi) and converted values in the
 * display unit, with TempFromApi and TempToApi converting between them. After a successful command
 * only the cached raw state changes; display values follow on the next ws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	public class HeatmiserThermostat : CPLLCHVACDevice, ICPLLCHeatmiserDevice
	{
		public const string cSchedule = "Schedule";
		public const string cHold = "Hold";
		/// <summary>
		/// Hours sent in a Hold override by sendSmartCommand; Schedule sends 0 hours, which clears
		/// the cached hold flag.
		/// </summary>
		public const int cHoldHours = 99;
		private readonly SOLNOTECHeatmiser driver;

		private string zone = string.Empty;
		private int deviceType = 0;
		private bool isHeatCoolValue = false;
		private bool apiCelsiusValue = true;
		private bool standbyValue = false;
		private bool holdValue = false;
		private bool heatingValue = false;
		private bool coolingValue = false;
		private bool lowBatteryValue = false;
		private string hcModeValue = "HEAT";
		/// <summary>
		/// Setpoints as last read from or sent to the hub, in the hub's unit rather than the
		/// display unit.
		/// </summary>
		private double heatApiValue = 0;
		private double coolApiValue = 0;

		internal HeatmiserThermostat(SOLNOTECHeatmiser driver, string uid, string zone, int type, bool isCelsius, bool halfDegrees)
		{
			this.driver = driver;
			ID = uid;
			setZone(zone);
			Name = zone;
			setDeviceType(type);
			Manufacturer = "Heatmiser";
			Model = getModel(type);
			hasThermostat = true;
			hasSync = true;
			isCentigrade = isCelsius;
			setApiCelsius(isCelsius);
			// Only types 8 and 11 are treated as heating and cooling units; every other type uses
			// a single heat setpoint.
			setIsHeatCool(type == 8 || type == 11);
			useSingleSetPoint = !isHeatCool;
			// Half-degree steps apply only to Celsius hubs that allow them. The Fahrenheit limits
			// are the Celsius ones converted: 5 °C is 41 °F and 35 °C is 95 °F.
			double step = isCelsius ? (halfDegrees ? 0.5 : 1) : 1;
			double min = isCelsius ? 5 : 41;
			double max = isCelsius ? 35 : 95;
			heat.min = min;
			heat.max = max;
			heat.step = step;
			cool.min = min;
			cool.max = max;
			cool.step = step;
			auto.min = min;
			auto.max = max;
			auto.step = step;

		}

		public string Zone { get { return zone; } }
		private void setZone(string value) { zone = value; }
		public int DeviceType { get { return deviceType; } }
		private void setDeviceType(int value) { deviceType = value; }
		public bool isHeatCool { get { return isHeatCoolValue; } }
		private void setIsHeatCool(bool value) { isHeatCoolValue = value; }
		public bool apiCelsius { get { return apiCelsiusValue; } }
		private void setApiCelsius(bool value) { apiCelsiusValue = value; }
		public bool standby { get { return standbyValue; } }
		private void setStandby(bool value) { standbyValue = value; }
		public bool hold { get { return holdValue; } }
		private void setHold(bool value) { holdValue = value; }
		public bool heating { get { return heatingValue; } }
		private void setHeating(bool value) { heatingValue = value; }
		public bool cooling { get { return coolingValue; } }
		private void setCooling(bool value) { coolingValue = value; }
		public bool lowBattery { get { return lowBatteryValue; } }
		private void setLowBattery(bool value) { lowBatteryValue = value; }
		public string hcMode { get { return hcModeValue; } }
		private void setHcMode(string value) { hcModeValue = value; }
		public double heatApi { get { return heatApiValue; } }
		private void setHeatApi(double value) { heatApiValue = value; }
		public double coolApi { get { return coolApiValue; } }
		private void setCoolApi(double value) { coolApiValue = value; }

		public override string ToString()
		{
			return string.Format(@"{0} [{1}] mode={2} heat={3}/cool={4} temp={5}/floor={6} fan={7} standby={8} hold={9} heating={10} cooling={11} lowBattery={12} available={13}", base.ToString(), Name, currentMode, heatApi, coolApi, currentTemp, floorTemp, currentFanMode, standby, hold, heating, cooling, lowBattery, isAvailable);
		}
		
		private static string getModel(int type)
		{
			switch (type)
			{
				case 1: return "APRICITY";
				case 2: return "ASCOUNT";
				case 7: return "ASPIRE";
				case 8: return "DT-HEAT/COOL";
				case 11: return "THERM-HC";
				case 12: return "SMART";
				case 13: return "TM-SURFACE";
				case 17: return "FLOOR-WIFI";
				case 19: return "PRT-WIFI";
				case 23: return "ST/STAT";
				case 24: return "TH1XXXWiFi";
				default: return "TM-AMBIENT";
			}
		}
		
		/// <summary>
		/// Converting to Celsius rounds to the nearest half degree, and converting to Fahrenheit
		/// rounds to a whole degree. Example: 70 °F gives (70-32)*5/9 = 21.11, doubled 42.22,
		/// rounded 42, halved 21.0.
		/// </summary>
		private double TempFromApi(double amount)
		{
			if (apiCelsius == isCentigrade) return amount;
			if (isCentigrade) return Math.Round((amount - 32) * 5 / 9 * 2, MidpointRounding.AwayFromZero) / 2;
			return Math.Round(amount * 9 / 5 + 32, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Converts to the hub's unit, then snaps to the hub step: 0.5 when the hub is Celsius and
		/// the driver allows half degrees, otherwise 1. Example: 71 °F sent to a Celsius hub is
		/// 21.67, divided by 0.5 gives 43.33, rounded 43, times 0.5 gives 21.5.
		/// </summary>
		private double TempToApi(double amount)
		{
			double temp = amount;
			if (apiCelsius != isCentigrade)
			{
				temp = apiCelsius ? (amount - 32) * 5 / 9 : amount * 9 / 5 + 32;
			}
			double step = ((apiCelsius && driver.halfDegrees) ? 0.5 : 1);
			return Math.Round(temp / step, MidpointRounding.AwayFromZero) * step;
		}

		/// <summary>
		/// Whole values become integer JSON numbers (21, not 21.0). Other values are formatted to
		/// at most nine decimals in the invariant culture and parsed back, which drops tails such
		/// as 21.500000000001.
		/// </summary>
		private static JToken TempToToken(double amount)
		{
			if (amount == Math.Floor(amount)) return new JValue((long)amount);
			return new JValue(double.Parse(amount.ToString("0.0########", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
		}

		void ICPLLCHeatmiserDevice.ws(string zone, JObject data)
		{
			onConsole?.Invoke(@"HeatmiserThermostat.ws(" + Name + @")");
			setZone(zone);
			Name = zone;
			setApiCelsius(driver.isCelsius);
			isAvailable = !SOLNOTECHeatmiser.nodeflag(data, @"no_response", false);
			setLowBattery(SOLNOTECHeatmiser.nodeflag(data, @"battery_low", false));
			// The mode tables are built only by the first status that finds them empty, so
			// supported_modes in later reads is not looked at.
			if (modes.Count == 0)
			{
				modesFrom(data);
			}
			// When temperature is missing, the last raw heat setpoint is used as the reading.
			currentTemp = Math.Round(TempFromApi(SOLNOTECHeatmiser.nodenumber(data, @"temperature", heatApi)), 1);
			setHeatApi(SOLNOTECHeatmiser.nodenumber(data, @"thermostat_up", heatApi));
			setCoolApi(SOLNOTECHeatmiser.nodenumber(data, @"thermostat_down", coolApi));
			heat.value = TempFromApi(heatApi);
			cool.value = TempFromApi(coolApi);
			var floor = SOLNOTECHeatmiser.nodenumber(data, @"floor_temperature", double.NaN);
			// A floor reading that is missing or outside the open range -20 to 127 marks the zone
			// as having no floor sensor and leaves floorTemp unchanged.
			hasFloorTemp = !double.IsNaN(floor) && (floor > -20) && (floor < 127);
			if (hasFloorTemp) floorTemp = Math.Round(TempFromApi(floor), 1);
			setStandby(SOLNOTECHeatmiser.nodeflag(data, @"hold_temp", false));
			setHold(SOLNOTECHeatmiser.nodeflag(data, @"hold_on", false));
			setHeating(SOLNOTECHeatmiser.nodeflag(data, @"heat_demand", false));
			setCooling(SOLNOTECHeatmiser.nodeflag(data, @"cool_demand", false));
			setHcMode(SOLNOTECHeatmiser.nodetext(data, @"thermostat_run_mode", hcMode).ToUpperInvariant());
			// Standby overrides the run mode and shows as OFF; single-setpoint units otherwise
			// always show AUTO. Example: a heat/cool unit reporting HEAT_ONLY shows HEAT-only, and
			// one reporting HEAT shows AUTO.
			currentMode = (standby ? @"OFF" : (isHeatCool ? hcModeFrom(hcMode) : @"AUTO"));
			acMode = (isHeatCool ? hcMode : @"HEAT");
			isOn = !standby;
			// The auto setpoint mirrors the cool value while a heat/cool unit runs in COOL, even in
			// standby, the same case in which setAutoTemp writes the cool setpoint.
			auto.value = (isHeatCool && (hcMode == @"COOL")) ? cool.value : heat.value;
			// Fan speed is tracked only for heat/cool units; a missing or unknown speed shows as
			// LOW.
			if (isHeatCool) currentFanMode = fanModeFrom(SOLNOTECHeatmiser.nodetext(data, @"fan_speed", @"LOW"));
			currentSmart = hold ? HeatmiserThermostat.cHold : HeatmiserThermostat.cSchedule;
		}

		/// <summary>
		/// The mode table maps display names to hub values: OFF sends HOLD and AUTO sends HEAT.
		/// COOL is offered when INDEF is listed, and HEAT-only and COOL-only when their hub names
		/// are listed; a missing or empty supported_modes offers all three.
		/// </summary>
		private void modesFrom(JObject data)
		{
			onConsole?.Invoke(@"HeatmiserThermostat.modesFrom(" + Name + @")");
			modes.Add(@"OFF", @"HOLD");
			modes.Add(@"AUTO", @"HEAT");
			if (isHeatCool)
			{
				var supportedModes = (data[@"supported_modes"] as JArray)?.Select(x => x.ToString()).ToList();
				if (check(@"INDEF", supportedModes)) modes.Add(@"COOL", @"COOL");
				if (check(@"HEAT_ONLY", supportedModes)) modes.Add(@"HEAT-only", @"HEAT_ONLY");
				if (check(@"COOL_ONLY", supportedModes)) modes.Add(@"COOL-only", @"COOL_ONLY");
				fanModes.Add(@"LOW", @"LOW");
				fanModes.Add(@"MEDIUM", @"MEDIUM");
				fanModes.Add(@"HIGH", @"HIGH");
				fanModes.Add(@"OFF", @"OFF");
			}
			smartModes.Add(cSchedule, @"Schedule");
			smartModes.Add(cHold, @"Hold");
		}

		/// <summary>
		/// HEAT and any value not listed map to AUTO.
		/// </summary>
		private string hcModeFrom(string hubMode)
		{
			switch (hubMode)
			{
				case @"COOL": return @"COOL";
				case @"HEAT_ONLY": return @"HEAT-only";
				case @"COOL_ONLY": return @"COOL-only";
			}
			return @"AUTO";
		}

		/// <summary>
		/// Reverse lookup by hub value; with no match the default pair has a null key, so LOW is
		/// returned.
		/// </summary>
		private string fanModeFrom(string hubFan)
		{
			return fanModes.FirstOrDefault(x => x.Value == hubFan).Key ?? @"LOW";
		}

		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke(@"HeatmiserThermostat.sendModeCommand(" + Name + @"," + mode + @")");
			// Null, and names missing from the mode table, are ignored without sending anything.
			if (!modes.TryGetValue(mode ?? string.Empty, out string hubMode)) return;
			if (hubMode == @"HOLD")
			{
				if (driver.wscommand(@"hold-on", Zone)) setStandby(true);
			}
			else
			{
				// Any mode other than OFF first leaves standby, then heat/cool units also send the
				// hub mode value. Each cached value changes only if its own command returns true,
				// so single-setpoint units only leave standby.
				if (standby)
				{
					if (driver.wscommand(@"hold-temp", Zone)) setStandby(false);
				}
				if (isHeatCool)
				{
					if (driver.wscommand(@"set_low_stats", hubMode, Zone)) setHcMode(hubMode);
				}
			}
		}

		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke(@"HeatmiserThermostat.sendFanCommand(" + Name + @"," + command + @")");
			// Nothing is cached here; currentFanMode changes on the next ws.
			if (!fanModes.TryGetValue(command ?? string.Empty, out string hubFan)) return;
			driver.wscommand(@"set_fan_speed", new JValue(hubFan), Zone);
		}

		public override void sendSmartCommand(string command)
		{
			onConsole?.Invoke(@"HeatmiserThermostat.sendSmartCommand(" + Name + @"," + command + @")");
			if (!smartModes.ContainsKey(command ?? string.Empty)) return;
			// The override reuses the active raw setpoint: the cool one when a heat/cool unit runs
			// COOL, otherwise the heat one. Example: Hold with heatApi 21 sends temp 21,
			// hold_hours 99, hold_minutes 0.
			double temp = (isHeatCool && (hcMode == @"COOL")) ? coolApi : heatApi;
			int hours = (command == HeatmiserThermostat.cHold) ? HeatmiserThermostat.cHoldHours : 0;		
			JObject json = new JObject
			{
				["temp"] = HeatmiserThermostat.TempToToken(temp),
				["hold_hours"] = new JValue(hours),
				["hold_minutes"] = new JValue(0),
				["timezone_name"] = new JValue(@"Etc/UTC")
			};
			if (driver.wscommand(@"set_floor_temp_override", json, Zone)) setHold(hours > 0);
		}

		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke(string.Format(@"HeatmiserThermostat.setHeatTemp({0},{1})", Name, temp));
			// Only heatApi is cached on success; the next ws refreshes heat.value from it.
			double api = TempToApi(temp);
			if (driver.wscommand(@"thermostat_up", HeatmiserThermostat.TempToToken(api), Zone)) setHeatApi(api);
		}

		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke(string.Format(@"HeatmiserThermostat.setCoolTemp({0},{1})", Name, temp));
			if (!isHeatCool) return;
			double api = TempToApi(temp);
			if (driver.wscommand(@"thermostat_down", HeatmiserThermostat.TempToToken(api), Zone)) setCoolApi(api);
		}

		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke(string.Format(@"HeatmiserThermostat.setAutoTemp({0},{1},{2})", Name, temp, currentMode));
			// Routes by the raw hub mode rather than currentMode, so a heat/cool unit in standby
			// still writes the setpoint of its run mode.
			if (isHeatCool && (hcMode == @"COOL"))
			{
				setCoolTemp(temp);
			}
			else
			{
				setHeatTemp(temp);
			}
		}

		public override void sync()
		{
			onConsole?.Invoke(@"HeatmiserThermostat.sync(" + Name + @")");
			driver.Refresh();
		}

		// True if the list is missing or empty, or contains the value
		private static bool check(string value, List<string> list)
		{
			return (list == null || list.Count == 0 || list.Any(x => x == value));
		}
	}
}
