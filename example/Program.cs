/*
 * Plays the controller's part for the hub driver: links a SOLNOTECHeatmiser, prints each device
 * as it is added and updated, then takes one command a line from standard input:
 *   on|off|open|close ZONE             a plug
 *   mode|fan|smart|heat|cool|auto ZONE VALUE, sync ZONE    a thermostat
 *   check, list, quit
 * Usage: Example HOST TOKEN [PORT]
 */
using System;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace Example {
	static class Program {
		static int Main( string[] args ) {
			if ( args.Length < 2 ) {
				Console.Error.WriteLine( "usage: Example HOST TOKEN [PORT]" );
				return 2;
			}
			int port = args.Length > 2 ? int.Parse( args[2] ) : SOLNOTECHeatmiser.cPort;
			using ( var hub = new SOLNOTECHeatmiser() ) {
				hub.onAdd = device => Console.WriteLine( "added " + device );
				hub.onUpdate = device => Console.WriteLine( "updated " + device );
				hub.onError = Console.WriteLine;
				hub.onException = ( where, ex ) => Console.WriteLine( where + ": " + ex.Message );
				hub.onInvalidIP = () => Console.WriteLine( "can't reach the hub" );
				hub.onInvalidToken = () => Console.WriteLine( "the hub refused the token" );
				hub.Link( args[0], args[1], port );
				string line;
				while ( ( line = Console.ReadLine() ) != null && line.Trim() != "quit" ) {
					try {
						Console.WriteLine( Run( hub, line.Trim(), args, port ) );
					} catch ( FormatException ) {
						Console.WriteLine( "not a number in " + line );
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// The zone is the text after the command, less the last word for a command that takes a
		/// value, so a zone name may hold spaces.
		/// </summary>
		static string Run( SOLNOTECHeatmiser hub, string line, string[] args, int port ) {
			string[] words = line.Split( ' ' );
			string command = words[0];
			if ( command == "check" ) return "login " + ( hub.checkLogin( args[0], port, args[1] )?.ToString() ?? "unreachable" );
			if ( command == "list" ) return string.Join( Environment.NewLine, hub.Devices );
			bool valued = new[] { "mode", "fan", "smart", "heat", "cool", "auto" }.Contains( command );
			if ( words.Length < ( valued ? 3 : 2 ) ) return "unknown command " + line;
			string value = words.Last();
			string zone = string.Join( " ", words.Skip( 1 ).Take( words.Length - ( valued ? 2 : 1 ) ) );
			SOLNOTECBaseDevice device = hub.Devices.FirstOrDefault( d => d.Name == zone );
			if ( device == null ) return "unknown zone " + zone;
			var plug = device as SOLNOTECRelayDevice;
			var thermostat = device as CPLLCHVACDevice;
			switch ( command ) {
				case "on" when plug != null: plug.setOn(); break;
				case "off" when plug != null: plug.setOff(); break;
				case "open" when plug != null: plug.setOpen(); break;
				case "close" when plug != null: plug.setClose(); break;
				case "mode" when thermostat != null: thermostat.sendModeCommand( value ); break;
				case "fan" when thermostat != null: thermostat.sendFanCommand( value ); break;
				case "smart" when thermostat != null: thermostat.sendSmartCommand( value ); break;
				case "heat" when thermostat != null: thermostat.setHeatTemp( double.Parse( value, CultureInfo.InvariantCulture ) ); break;
				case "cool" when thermostat != null: thermostat.setCoolTemp( double.Parse( value, CultureInfo.InvariantCulture ) ); break;
				case "auto" when thermostat != null: thermostat.setAutoTemp( double.Parse( value, CultureInfo.InvariantCulture ) ); break;
				case "sync" when thermostat != null: thermostat.sync(); break;
				default: return "unknown command " + command + " for " + zone;
			}
			return "sent " + line;
		}
	}
}
