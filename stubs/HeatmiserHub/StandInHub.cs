/*
 * Stand-in for the heating hub, a device that isn't here. It takes the "Command" envelopes that
 * SOLNOTECHeatmiser sends, checks the token, and answers {id, source, result}, result being the
 * text of a JSON reply. Its zones are the config's "zones" nodes; the commands that the devices send
 * change them, so that the next poll shows the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HeatmiserHub {
	public class StandInHub : IDisposable {
		public Action<string> onCommand;

		readonly JObject            _config;
		readonly string             _token;
		readonly HttpListener       _listener = new HttpListener();
		readonly List<WebSocket>    _sockets  = new List<WebSocket>();

		public StandInHub( JObject config, int port, string token ) {
			_config = config;
			_token = token;
			_listener.Prefixes.Add( $"http://127.0.0.1:{port}/api/" );
		}

		/// <summary>
		/// The hub's state; a change made here under a lock on it shows in the next reply.
		/// </summary>
		public JObject Config { get { return _config; } }

		public void Start() {
			_listener.Start();
			Task.Run( Accept );
		}

		/// <summary>
		/// Stops listening and drops every connection, as a hub that goes away.
		/// </summary>
		public void Dispose() {
			_listener.Close();
			lock ( _sockets ) foreach ( var socket in _sockets ) socket.Abort();
		}

		async Task Accept() {
			while ( _listener.IsListening ) {
				HttpListenerContext context;
				try {
					context = await _listener.GetContextAsync();
				} catch ( Exception ) {
					return;
				}
				if ( !context.Request.IsWebSocketRequest ) {
					context.Response.StatusCode = 400;
					context.Response.Close();
					continue;
				}
				var socket = ( await context.AcceptWebSocketAsync( null ) ).WebSocket;
				lock ( _sockets ) _sockets.Add( socket );
				_ = Task.Run( () => Serve( socket ) );
			}
		}

		async Task Serve( WebSocket socket ) {
			var buffer = new byte[65536];
			try {
				while ( socket.State == WebSocketState.Open ) {
					int count = 0;
					WebSocketReceiveResult received;
					do {
						received = await socket.ReceiveAsync( new ArraySegment<byte>( buffer, count, buffer.Length - count ), CancellationToken.None );
						count += received.Count;
					} while ( !received.EndOfMessage );
					if ( received.MessageType == WebSocketMessageType.Close ) {
						await socket.CloseAsync( WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None );
						return;
					}
					string reply = Reply( Encoding.UTF8.GetString( buffer, 0, count ) );
					await socket.SendAsync( new ArraySegment<byte>( Encoding.UTF8.GetBytes( reply ) ), WebSocketMessageType.Text, true, CancellationToken.None );
				}
			} catch ( Exception ) {
				// The connection is gone; the client opens another.
			} finally {
				lock ( _sockets ) _sockets.Remove( socket );
			}
		}

		/// <summary>
		/// A wrong token gets a result that isn't JSON.
		/// </summary>
		public string Reply( string text ) {
			JObject data = JObject.Parse( (string)JObject.Parse( text )["data"] );
			JObject command = (JObject)data["commands"][0];
			string name = (string)command["command"];
			onCommand?.Invoke( name );
			string result;
			lock ( _config ) {
				result = (string)data["token"] != _token ? "Invalid token" : Answer( name ).ToString( Formatting.None );
			}
			return new JObject { ["id"] = command["id"], ["source"] = _config["source"], ["result"] = result }.ToString( Formatting.None );
		}

		JObject Answer( string command ) {
			var zones = (JArray)_config["zones"];
			switch ( command ) {
				case "GetConfig":
					return new JObject { ["result"] = _config["unit"], ["hublet"] = _config["hublet"], ["version"] = _config["version"] };
				case "DoAction GET SETTINGS HOSTINFO":
					var nodes = new JArray( zones.Select( zone => {
						var node = (JObject)zone.DeepClone();
						node.Remove( "th_type" );
						node.Remove( "thingno" );
						return node;
					} ) );
					return new JObject {
						["LASTCHANGE_STATE_BASE"] = $"{_config["unit"]}/{_config["hublet"]}/{_config["version"]}",
						["LASTCHANGE_STATE_NODES"] = zones.Count,
						["LASTCHANGE_STATE_ZONETHINGS"] = string.Join( "/", zones.Select( zone => zone["node_no"] + ":" + zone["th_type"] ) ),
						["result"] = nodes
					};
				case "DoAction GET THING":
					return new JObject( zones.Select( zone => new JProperty( (string)zone["node_no"], new JObject { ["th_type"] = zone["th_type"], ["thingno"] = zone["thingno"] } ) ) );
			}
			if ( !command.StartsWith( "{" ) ) return new JObject { ["error"] = "unknown command " + command };
			// {'name':['Zone']} or {'name':[value,['Zone']]}, in the quote-light text that Json.NET reads.
			var property = JObject.Parse( command ).Properties().First();
			var args = (JArray)property.Value;
			JToken value = args.Last is JArray ? args.First : null;
			var names = args.Last as JArray ?? args;
			foreach ( var zone in names ) {
				var node = zones.FirstOrDefault( z => (string)z["node_no"] == (string)zone ) as JObject;
				if ( node == null ) return new JObject { ["error"] = "unknown zone " + zone };
				switch ( property.Name ) {
					case "heating_on": node["heating_on"] = true; break;
					case "zone_onoff": node["heating_on"] = false; break;
					case "timer_override_mode": node["timer_override_mode"] = true; break;
					case "hold-on": node["hold_temp"] = true; break;
					case "hold-temp": node["hold_temp"] = false; break;
					case "set_low_stats": node["thermostat_run_mode"] = value; break;
					case "set_fan_speed": node["fan_speed"] = value; break;
					case "set_floor_temp_override": node["hold_on"] = (int)value["hold_hours"] > 0; break;
					case "thermostat_up": node["thermostat_up"] = value; break;
					case "thermostat_down": node["thermostat_down"] = value; break;
					default: return new JObject { ["error"] = "unknown command " + property.Name };
				}
			}
			return new JObject();
		}
	}
}
