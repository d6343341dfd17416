using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HeatmiserHub;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests {
	/// <summary>
	/// The hub driver against the stand-in hub on a free loopback port, each test with its own hub.
	/// </summary>
	public class HeatmiserTests : IDisposable {
		const string cToken = "secret";
		/// <summary>
		/// Taken once per test instance, so tests never share a listening port.
		/// </summary>
		readonly int _port = FreePort();
		readonly StandInHub _standIn;
		readonly SOLNOTECHeatmiser _hub = new SOLNOTECHeatmiser { pollingSeconds = 1 };
		/// <summary>
		/// Holds the "command" text of every envelope, so for zone commands it holds the whole
		/// quote-light JSON string that Sent compares literally.
		/// </summary>
		readonly List<string> _commands = new List<string>();
		readonly List<SOLNOTECBaseDevice> _added = new List<SOLNOTECBaseDevice>();
		readonly List<SOLNOTECBaseDevice> _updated = new List<SOLNOTECBaseDevice>();

		public HeatmiserTests() {
			_standIn = new StandInHub( JObject.Parse( File.ReadAllText( Path.Combine( AppContext.BaseDirectory, "zones.json" ) ) ), _port, cToken );
			_standIn.onCommand = command => { lock ( _commands ) _commands.Add( command ); };
			_standIn.Start();
			_hub.onAdd = device => { lock ( _added ) _added.Add( device ); };
			_hub.onUpdate = device => { lock ( _updated ) _updated.Add( device ); };
		}

		public void Dispose() {
			_hub.Dispose();
			_standIn.Dispose();
		}

		/// <summary>
		/// Binding to port 0 lets the system choose a port, and stopping the listener releases it
		/// again. The same helper also yields a port with no listener, for the unreachable-hub
		/// cases.
		/// </summary>
		static int FreePort() {
			var listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Checks every 50 ms until the 15-second deadline, then checks once more, so a condition
		/// that turns true at the last moment still passes. It returns false rather than throwing,
		/// leaving the failure to Assert.True.
		/// </summary>
		static bool Until( Func<bool> condition ) {
			for ( var limit = DateTime.UtcNow.AddSeconds( 15 ); DateTime.UtcNow < limit; Thread.Sleep( 50 ) ) if ( condition() ) return true;
			return condition();
		}

		bool Sent( string command ) {
			return Until( () => { lock ( _commands ) return _commands.Contains( command ); } );
		}

		/// <summary>
		/// Single throws when no device or more than one device has the name, so a duplicate
		/// announcement fails the test here.
		/// </summary>
		T Device<T>( string name ) where T : SOLNOTECBaseDevice {
			return (T)_hub.Devices.Single( device => device.Name == name );
		}

		/// <summary>
		/// Locks the config the way StandInHub.Reply does and returns a deep copy, so later
		/// commands cannot change the node the test is reading.
		/// </summary>
		JObject Zone( string name ) {
			lock ( _standIn.Config ) return (JObject)_standIn.Config["zones"].Single( zone => (string)zone["node_no"] == name ).DeepClone();
		}

		/// <summary>
		/// isLinked is asserted straight after the call, so Link must finish its handshake before
		/// it returns.
		/// </summary>
		void Link() {
			_hub.Link( "127.0.0.1", cToken, _port );
			Assert.True( _hub.isLinked );
		}

		[Fact]
		public void CheckLoginTellsUnreachableGoodAndBadToken() {
			// checkLogin has three outcomes: null when nothing answers on the port, true for an
			// accepted token, and false when the reply's result is "Invalid token".
			Assert.Null( _hub.checkLogin( "127.0.0.1", FreePort(), cToken ) );
			Assert.True( _hub.checkLogin( "127.0.0.1", _port, cToken ) );
			Assert.False( _hub.checkLogin( "127.0.0.1", _port, "wrong" ) );
		}

		[Fact]
		public void LinkReportsAnUnreachableHubAndARefusedToken() {
			bool invalidIP = false, invalidToken = false;
			_hub.onInvalidIP = () => invalidIP = true;
			_hub.onInvalidToken = () => invalidToken = true;
			// Nothing listens on a fresh FreePort, so this call must raise onInvalidIP.
			_hub.Link( "127.0.0.1", cToken, FreePort() );
			Assert.True( invalidIP );
			_hub.Link( "127.0.0.1", "wrong", _port );
			Assert.True( invalidToken );
			Assert.Empty( _added );
		}

		[Fact]
		public void LinkReadsGlobalsAndAnnouncesEachDeviceOnce() {
			Link();
			// The names are sorted so that the check does not depend on the order in which devices
			// are announced.
			Assert.Equal( new[] { "Hall", "Kid's Lamp", "Kitchen", "Lounge" }, _added.Select( device => device.Name ).OrderBy( name => name ) );
			Assert.Equal( "Multimodule", _hub.Model );
			Assert.Equal( "2140", _hub.FirmwareVersion );
			Assert.Equal( "001EC0123456", _hub.MAC );
			Assert.True( _hub.halfDegrees );
			Assert.IsType<HeatmiserThermostat>( Device<SOLNOTECBaseDevice>( "Lounge" ) );
			Assert.Equal( "101", Device<SOLNOTECBaseDevice>( "Lounge" ).ID );
			// A later poll that finds the same zones must not announce them again, so the count
			// stays at four.
			_hub.Refresh();
			Assert.True( Until( () => _hub.isOnline ) );
			Assert.Equal( 4, _added.Count );
		}

		[Fact]
		public void SensorReadsTextValuesFromPolledNodes() {
			Link();
			var hall = Device<HeatmiserSensor>( "Hall" );
			Assert.Equal( 18.5, hall.temperature );
			Assert.True( hall.isCelsius );
			Assert.True( hall.lowBattery );
			Assert.True( hall.isAvailable );
		}

		[Fact]
		public void PlugSwitchesThroughTheHubAndFollowsOnTheNextPoll() {
			Link();
			var plug = Device<HeatmiserPlug>( "Kid's Lamp" );
			plug.setOn();
			// The wait covers both the polled state and the onUpdate callback, so it proves that
			// the next poll reported the change.
			Assert.True( Until( () => plug.isOn && _updated.Contains( plug ) ) );
			Assert.True( plug.manual );
			// The name contains an apostrophe, so the driver has to put that one zone name in
			// double quotes inside the single-quoted text.
			Assert.True( Sent( "{'heating_on':[\"Kid's Lamp\"]}" ) );
			plug.setOpen();
			Assert.True( Until( () => !plug.isOn ) );
			Assert.False( (bool)Zone( "Kid's Lamp" )["heating_on"] );
		}

		[Fact]
		public void ThermostatStatusAndModeTablesComeFromPolledNodes() {
			Link();
			var lounge = Device<HeatmiserThermostat>( "Lounge" );
			Assert.Equal( 20.5, lounge.currentTemp );
			Assert.True( lounge.hasFloorTemp );
			Assert.Equal( 19, lounge.floorTemp );
			Assert.Equal( 21, lounge.heat.value );
			Assert.Equal( 0.5, lounge.heat.step );
			Assert.Equal( "AUTO", lounge.currentMode );
			Assert.Equal( HeatmiserThermostat.cSchedule, lounge.currentSmart );
			Assert.True( lounge.heating );
			Assert.True( lounge.useSingleSetPoint );
			// The expected lists also fix the order of the keys in the mode tables.
			Assert.Equal( new[] { "OFF", "AUTO" }, lounge.modes.Keys );
			Assert.Empty( lounge.fanModes );
			var kitchen = Device<HeatmiserThermostat>( "Kitchen" );
			Assert.False( kitchen.hasFloorTemp );
			Assert.Equal( 24, kitchen.cool.value );
			Assert.Equal( "LOW", kitchen.currentFanMode );
			Assert.Equal( new[] { "OFF", "AUTO", "COOL", "HEAT-only", "COOL-only" }, kitchen.modes.Keys );
			Assert.Equal( "HEAT", kitchen.modes["AUTO"] );
			Assert.Equal( new[] { "LOW", "MEDIUM", "HIGH", "OFF" }, kitchen.fanModes.Keys );
		}

		[Fact]
		public void ThermostatModeFanAndSmartRoundTrip() {
			Link();
			var kitchen = Device<HeatmiserThermostat>( "Kitchen" );
			kitchen.sendModeCommand( "COOL" );
			Assert.True( Until( () => kitchen.currentMode == "COOL" ) );
			Assert.True( Sent( "{'set_low_stats':['COOL',['Kitchen']]}" ) );
			kitchen.sendModeCommand( "OFF" );
			Assert.True( Until( () => kitchen.currentMode == "OFF" && !kitchen.isOn ) );
			kitchen.sendModeCommand( "AUTO" );
			Assert.True( Until( () => kitchen.currentMode == "AUTO" && kitchen.isOn ) );
			Assert.Equal( "HEAT", (string)Zone( "Kitchen" )["thermostat_run_mode"] );
			kitchen.sendModeCommand( "NOPE" );
			kitchen.sendFanCommand( "HIGH" );
			Assert.True( Until( () => kitchen.currentFanMode == "HIGH" ) );
			var lounge = Device<HeatmiserThermostat>( "Lounge" );
			lounge.sendSmartCommand( HeatmiserThermostat.cHold );
			Assert.True( Until( () => lounge.currentSmart == HeatmiserThermostat.cHold ) );
			Assert.True( Sent( "{'set_floor_temp_override':[{temp:21,hold_hours:99,hold_minutes:0,timezone_name:'Etc/UTC'},['Lounge']]}" ) );
			lounge.sendSmartCommand( HeatmiserThermostat.cSchedule );
			Assert.True( Until( () => lounge.currentSmart == HeatmiserThermostat.cSchedule ) );
			lock ( _commands ) Assert.DoesNotContain( _commands, command => command.Contains( "NOPE" ) );
		}

		[Fact]
		public void SetpointsAreConvertedAndSnappedToTheHubStep() {
			Link();
			var lounge = Device<HeatmiserThermostat>( "Lounge" );
			// halfDegrees gives a step of 0.5, so 21.3 is rounded to the nearest half degree,
			// 21.5, before it is sent.
			lounge.setHeatTemp( 21.3 );
			Assert.True( Sent( "{'thermostat_up':[21.5,['Lounge']]}" ) );
			Assert.True( Until( () => lounge.heat.value == 21.5 ) );
			// Lounge uses a single setpoint, so no cool value is sent and the thermostat_down
			// property stays absent, which reads as null.
			lounge.setCoolTemp( 25 );
			Assert.Null( Zone( "Lounge" )["thermostat_down"] );
			var kitchen = Device<HeatmiserThermostat>( "Kitchen" );
			kitchen.sendModeCommand( "COOL" );
			Assert.True( Until( () => kitchen.currentMode == "COOL" ) );
			// In COOL mode the auto setpoint is written as the cool value, so 23.2 shows up as 23
			// in both cool and auto.
			kitchen.setAutoTemp( 23.2 );
			Assert.True( Until( () => kitchen.cool.value == 23 && kitchen.auto.value == 23 ) );
			// In standby the auto setpoint still follows the cool run mode it is written to.
			kitchen.sendModeCommand( "OFF" );
			Assert.True( Until( () => kitchen.currentMode == "OFF" && kitchen.auto.value == 23 ) );
			// The auto write in COOL mode left the heat value that the zone already had.
			Assert.Equal( 20, (double)Zone( "Kitchen" )["thermostat_up"] );
			// The hub turns to Fahrenheit while the thermostats keep showing Celsius.
			lock ( _standIn.Config ) {
				// The wait below reads lounge.heat, so the first zone node is expected to be
				// Lounge.
				_standIn.Config["unit"] = "F";
				_standIn.Config["zones"][0]["thermostat_up"] = 70;
			}
			_hub.Refresh();
			// 70 °F converts to (70 − 32) × 5 / 9 ≈ 21.1 °C, which rounds to 21 at the half-degree
			// step.
			Assert.True( Until( () => !_hub.isCelsius && lounge.heat.value == 21 ) );
			lounge.setHeatTemp( 22 );
			// 22 °C converts to 22 × 9 / 5 + 32 = 71.6 °F, which is sent as 72.
			Assert.True( Until( () => (double)Zone( "Lounge" )["thermostat_up"] == 72 ) );
		}

		[Fact]
		public void DevicesTurnUnavailableOnceWhenTheHubGoesAway() {
			Link();
			_hub.Refresh();
			Assert.True( Until( () => _hub.isOnline ) );
			_standIn.Dispose();
			Assert.True( Until( () => !_hub.isOnline && _hub.Devices.All( device => !device.isAvailable ) ) );
			// Another Refresh and 1.5 s, more than one poll interval, must not report the devices
			// as unavailable a second time: there is exactly one such update per device.
			_hub.Refresh();
			Thread.Sleep( 1500 );
			lock ( _updated ) Assert.Equal( 4, _updated.Count( device => !device.isAvailable ) );
		}

		[Fact]
		public void SyncPollsSetConsoleLogsAndDisposeStopsPolling() {
			var lines = new List<string>();
			// A 60-second interval keeps routine polls out of the window, so any new command can
			// only come from sync.
			_hub.pollingSeconds = 60;
			_hub.setConsole( line => { lock ( lines ) lines.Add( line ); } );
			Link();
			int polls = _commands.Count;
			Device<HeatmiserThermostat>( "Kitchen" ).sync();
			Assert.True( Until( () => _commands.Count > polls ) );
			lock ( lines ) Assert.Contains( "HeatmiserThermostat.sync(Kitchen)", lines );
			// After Dispose, Refresh must send nothing; the count stays the same for 500 ms.
			_hub.Dispose();
			Assert.False( _hub.isLinked );
			polls = _commands.Count;
			_hub.Refresh();
			Thread.Sleep( 500 );
			Assert.Equal( polls, _commands.Count );
		}
	}
}
