/*
 * Stand-in for the heating hub, a device that isn't here: serves ws://127.0.0.1:PORT/api with the
 * zones in zones.json beside it, until Ctrl+C. Usage: HeatmiserHub TOKEN [PORT]
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace HeatmiserHub {
	static class Program {
		static int Main( string[] args ) {
			if ( args.Length < 1 ) {
				Console.Error.WriteLine( "usage: HeatmiserHub TOKEN [PORT]" );
				return 2;
			}
			int port = args.Length > 1 ? int.Parse( args[1] ) : 4243;
			JObject config = JObject.Parse( File.ReadAllText( Path.Combine( AppContext.BaseDirectory, "zones.json" ) ) );
			var stop = new ManualResetEvent( false );
			Console.CancelKeyPress += ( sender, e ) => { e.Cancel = true; stop.Set(); };
			using ( var hub = new StandInHub( config, port, args[0] ) ) {
				hub.onCommand = Console.WriteLine;
				hub.Start();
				Console.WriteLine( $"hub on ws://127.0.0.1:{port}/api, Ctrl+C stops it" );
				stop.WaitOne();
			}
			return 0;
		}
	}
}
