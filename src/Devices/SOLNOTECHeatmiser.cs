/*
 * Drives a heating hub over one web socket. Each request is a JSON command sent with the token,
 * and each reply comes back through a shared response slot guarded by a monitor, with only one
 * exchange running at a time. Link connects, reads the hub's settings and thing list, announces
 * the known devices, then starts a poller. On each poll the timeout callback re-reads the host
 * info, reloads globals or things only when the hub's change markers have moved, and hands each
 * node to its device object. Plugs send switching commands back through the hub, which then asks
 * the poller for an immediate refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {
	/// <summary>
	/// The three locks have separate roles: _lock guards the device and thing maps, _wslock guards
	/// the reply state and is the monitor used for waits and pulses, and _wspolllock serializes
	/// whole request/reply exchanges with Link.
	/// </summary>
	public class SOLNOTECHeatmiser : SOLNOTECBaseActions {
		public const int cPort    = 4243;
		public const int cTimeout = 10;

		string   _host = string.Empty;
		int      _port = cPort;
		string   _token = string.Empty;

		bool     _celsius = true;
		int      _hubType = 0;
		bool     _halfDegrees = true;
		/// <summary>
		/// Consecutive failed polls before the hub goes offline: with 2, the first failure only
		/// backs off the poller and the second marks devices unavailable.
		/// </summary>
		int      _missedPolls = 2;

		readonly object                               _lock       = new object();
		readonly object                               _wslock     = new object();
		readonly object                               _wspolllock = new object();
		readonly Dictionary<string,SOLNOTECBaseDevice>   _devices    = new Dictionary<string,SOLNOTECBaseDevice>();
		/// <summary>
		/// Thing descriptions keyed by node number, used to supply th_type and thingno when a
		/// polled node lacks them.
		/// </summary>
		readonly Dictionary<string,JObject>           _things     = new Dictionary<string,JObject>();
		readonly SOLNOTECPolling                         _polling    = new SOLNOTECPolling();

		/// <summary>
		/// _counter gives each command a fresh id, and _wsid holds the id being awaited, 0 when
		/// none. _wsresponse stays null until an accepted reply arrives.
		/// </summary>
		int                                           _counter    = 0;
		CPLLCWS                                       _wsclient   = null;
		bool                                          _wsconnected;
		bool                                          _wsclosed;
		int                                           _wsid       = 0;
		string                                        _wsresponse = null;
		/// <summary>
		/// Stays false until Link has announced the initial devices, so a device created during
		/// Link's own refresh is not announced twice.
		/// </summary>
		bool                                          _wsadd      = false;
		int                                           _errors     = 0;
		/// <summary>
		/// Last-seen change markers; empty means never loaded, which also blocks device creation in
		/// wsthings.
		/// </summary>
		string                                        _cachebase  = string.Empty;
		string                                        _cachenodes = string.Empty;
		bool                                          _disposed   = false;

		/// <summary>
		/// The poller's timeout runs OnRefreshTimedOut, with its backoff capped at 60.
		/// </summary>
		public SOLNOTECHeatmiser() {
			_polling.onTimedout   = OnRefreshTimedOut;
			_polling.backoffMaximum = 60;
		}

		public List<SOLNOTECBaseDevice> Devices {
			get {
				// Returns a snapshot so callers can iterate while a poll adds devices.
				lock ( _lock ) return _devices.Values.ToList();
			}
		}
		public string Host {
			get { return _host; }
			private set { _host = value; }
		}
		public int Port {
			get { return _port; }
			private set { _port = value; }
		}
		public string Token {
			get { return _token; }
			private set { _token = value; }
		}
		public bool isCelsius {
			get { return _celsius; }
			private set { _celsius = value; }
		}
		public int HubType {
			get { return _hubType; }
			private set { _hubType = value; }
		}
		public bool halfDegrees {
			get { return _halfDegrees; }
			private set { _halfDegrees = value; }
		}
		public int missedPolls {
			get { return _missedPolls; }
			set { _missedPolls = value;  }
		}

		/// <summary>
		/// _disposed is set first so the wait loops in wsconnect and wscommand exit; the pulse
		/// wakes any thread blocked on _wslock.
		/// </summary>
		public override void Dispose() {
			onConsole?.Invoke("Dispose()");
			try {
				_disposed = true;
				_polling.Dispose();
				wsdisconnect();
				lock ( _wslock ) Monitor.PulseAll( _wslock );
				isLinked = false;
			} catch ( Exception ex ) {
				onException?.Invoke( "Dispose", ex );
			}
		}

		public void setConsole( Action<string> console ) {
			onConsole = console;
			onConsole?.Invoke("setConsole()");
			_polling.onConsole = console;
			// Read once into a local because another thread may clear _wsclient at any moment.
			var wsclient = _wsclient;
			if ( wsclient != null ) wsclient.onConsole = console;
			foreach ( var device in this.Devices ) device.onConsole = console;
		}

		/// <summary>
		/// Tests credentials on a throwaway instance, leaving this hub's connection and state
		/// untouched. Returns null when the hub is unreachable or silent, true when GetConfig has a
		/// result and no error, and false otherwise, such as when the reply text won't parse and
		/// comes back as an error.
		/// </summary>
		public bool? checkLogin( string host, int port, string token ){
			onConsole?.Invoke( string.Format("SOLNOTECHeatmiser.checklogin() {0}:{1}", host, port ) );
			using ( var hub = new SOLNOTECHeatmiser() ) {
				hub.onConsole = onConsole;
				hub.onException = onException;
				hub.Host = ( host ?? string.Empty ).Trim();
				hub.Port = port > 0 ? port : cPort;
				hub.Token = ( token ?? string.Empty ).Trim();
				if ( hub.Host == string.Empty || !hub.wsconnect() ) return null;
				JObject config = hub.wscommand("GetConfig", 5 );
				if ( config == null ) return null;
				return config[ "error"] == null && config[ "result"] != null;
			}
		}

		public void Link( string host, string token, int port = cPort){
			onConsole?.Invoke( string.Format( "SOLNOTECHeatmiser.Link {0}:{1}", host, port ) );
			IList<SOLNOTECBaseDevice> add;
			try {
				onBegin?.Invoke();
				// Holding the exchange lock keeps a poll from sending a command between the
				// disconnect and the reconnect. Clearing the markers forces globals and things to
				// reload.
				lock ( _wspolllock ) {
					wsdisconnect();
					lock ( _lock ) {
						Host = ( host ?? string.Empty ).Trim();
						Port = port > 0 ? port : cPort;
						Token = ( token ?? string.Empty ).Trim();
						_cachebase = string.Empty;
						_cachenodes = string.Empty;
					}
					// After a connect or login failure the method still announces known devices
					// and starts polling, so later polls can bring the link up.
					if ( Host == string.Empty || !wsconnect() ) {
						onConsole?.Invoke( string.Format( "SOLNOTECHeatmiser.Link can't connect to {0}:{1} ", Host, Port ) );
						onInvalidIP?.Invoke();
					} else if ( !refreshlist() ) {
						onConsole?.Invoke( "SOLNOTECHeatmiser.Link can't login" );
						onInvalidToken?.Invoke();
					}
				}
				// Taking the snapshot and setting _wsadd under one lock means each device is
				// announced exactly once: either here or by wsthings when a later poll creates it.
				lock ( _lock ) {
					add = _devices.Values.ToList();
					_wsadd = true;
				}
				foreach ( var device in add ) onAdd?.Invoke( device );
				isLinked = true;
				_polling.Start( pollingSeconds );
			} catch ( Exception ex ) {
				onException?.Invoke( "Refresh", ex );
			} finally {
				onEnd?.Invoke();
			}
		}

		/// <summary>
		/// Reuses a connected client, or creates one on first use. It then opens the client and
		/// waits until a callback reports open, close or error, or until dispose or ConnectTimeout
		/// plus 2 seconds. Any failure tears the client down so the next call starts fresh.
		/// </summary>
		bool wsconnect() {
			onConsole?.Invoke( string.Format( "wsconnect {0}:{1}", Host, Port ) );
			if ( _disposed || string.IsNullOrEmpty( Host ) ) return false;
			var wsclient = _wsclient;
			if ( wsclient != null && wsclient.Connected ) return true;
			if ( wsclient == null ) {
				wsclient = new CPLLCWS();
				wsclient.onConsole = onConsole;
				wsclient.onException = onException;
				wsclient.onOpened = wsonopened;
				wsclient.onClosed = wsonclosed;
				wsclient.onError = wsonerror;
				wsclient.onMessageReceived = wsonmessage;
				wsclient.UseOwnClient = true;
				if ( !wsclient.Link( $"http://{Host}:{Port}/api" ) ) {
					wsclient.Dispose();
					return false;
				}
				_wsclient = wsclient;
				// Dispose may have run while the client was being linked and so never saw it; this
				// check releases it.
				if ( _disposed ) {
					wsdisconnect();
					return false;
				}
			}
			// Flags are reset before Open so a closed flag left from an earlier session doesn't
			// end the wait at once.
			lock ( _wslock ) {
				_wsconnected = false;
				_wsclosed = false;
			}
			wsclient.Open();
			DateTime limit = DateTime.UtcNow.AddSeconds( wsclient.ConnectTimeout + 2 );
			lock ( _wslock ) {
				while ( !_wsconnected && !_wsclosed && !_disposed ) {
					// Waits only for the time left, and Monitor.Wait releases the lock so
					// callbacks can set the flags. With a ConnectTimeout of 5, the wait ends at
					// most 7 seconds after Open.
					Int32 milliseconds = ( Int32 )( limit - DateTime.UtcNow ).TotalMilliseconds;
					if ( milliseconds <= 0 ) break;
					Monitor.Wait( _wslock, milliseconds );
				}
				if ( _wsconnected ) return true;
			}
			wsdisconnect();
			return false;
		}

		/// <summary>
		/// The field is cleared before disposing so no other thread picks up the dying client.
		/// Marking it closed and pulsing stops any pending connect or reply wait at once.
		/// </summary>
		void wsdisconnect() {
			onConsole?.Invoke( "wsdisconnect" );
			CPLLCWS wsclient = _wsclient;
			_wsclient = null;
			wsclient?.Dispose();
			lock ( _wslock ) {
				_wsconnected = false;
				_wsclosed = true;
				Monitor.PulseAll( _wslock );
			}
		}

		void wsonopened() {
			onConsole?.Invoke( "wsonopened" );
			lock ( _wslock ) {
				_wsconnected = true;
				Monitor.PulseAll( _wslock );
			}
		}

		void wsonclosed() {
			onConsole?.Invoke( "wsonclosed" );
			lock ( _wslock ) {
				_wsconnected = false;
				_wsclosed = true;
				Monitor.PulseAll( _wslock );
			}
		}

		/// <summary>
		/// Only marks the socket closed, which ends a pending wait. wscommand then treats the
		/// missing reply as a failure and disconnects.
		/// </summary>
		void wsonerror( string error ) {
			onConsole?.Invoke( $"wsonerror {error}" );
			lock ( _wslock ) {
				_wsclosed = true;
				Monitor.PulseAll( _wslock );
			}
		}

		/// <summary>
		/// A non-empty "source" becomes MAC without colons, in upper case. A reply is accepted when
		/// its top-level id matches the awaited id, when nothing is awaited, or when it has no
		/// numeric id. Awaiting 7, a late reply with id 6 is dropped.
		/// </summary>
		void wsonmessage( string text ) {
			onConsole?.Invoke( $"wsonmessage {text}" );
			try {
				JObject json = JObject.Parse( text );
				int id = (int)json["id"].number(false).GetValueOrDefault( -1 );
				string mac = json["source"].text(string.Empty, false);
				if ( mac != string.Empty ) MAC = mac.Replace(":", string.Empty).ToUpperInvariant();
				lock ( _wslock ) {
					if ( id != _wsid && _wsid != 0 && id != -1 ) return;
					// A missing result is stored as empty text, which wscommand turns into an
					// empty object.
					_wsresponse = json[ "result" ].text(string.Empty, false);
					Monitor.PulseAll( _wslock );
				}
			} catch ( Exception ex) {
				onException?.Invoke( "wsonmessage", ex );
			}
		}

		/// <summary>
		/// Serializes the token and a one-command array into a string, which becomes the "data" of
		/// a "Command" envelope. Returns null on no connection, timeout, a closed socket or an
		/// exception, and a timeout also drops the connection. Blank text gives an empty object,
		/// unparsable text gives {"error": text}, and a non-object result is wrapped as {"result":
		/// token}.
		/// </summary>
		internal JObject wscommand( string command, int seconds ){
			onConsole?.Invoke( $"wscommand {command}" );
			if ( _disposed ) return null;
			lock ( _wspolllock ) {
				try {
					if ( !wsconnect() ) return null;
					int id;
					lock ( _wslock ) {
						// Ids start at 1, leaving 0 to mean nothing is awaited. Clearing the slot
						// keeps a stray earlier reply from being taken as this answer.
						id = ++_counter;
						_wsid = id;
						_wsresponse = null;
						_wsclosed = false;
					}
					var wsclient = _wsclient;
					if ( wsclient == null || !wsclient.Connected ) {
						wsdisconnect();
						return null;
					}
					string text = new JObject {
						["token"] = Token,
						["commands"] = new JArray(
							new JObject {
								["command"] = command,
								["id"] = id
							 }
						)
					 }.ToString( Formatting.None );
					text = new JObject { 
						["type"] = "Command", 
						["data"] = text 
					 }.ToString( Formatting.None );
					wsclient.Send( text );
					DateTime limit = DateTime.UtcNow.AddSeconds( seconds );
					string response;
					lock ( _wslock ) {
						while ( _wsresponse == null && !_wsclosed && !_disposed ) {
							Int32 milliseconds = ( Int32 )( limit - DateTime.UtcNow ).TotalMilliseconds;
							if ( milliseconds <= 0 ) break;
							Monitor.Wait( _wslock, milliseconds );
						}
						response = _wsresponse;
						// Once cleared, replies with any id are stored until the next command
						// resets the slot.
						_wsid = 0;
					}
					if ( response == null ) {
						onConsole?.Invoke( $"wscommand {command} no response..." );
						wsdisconnect();
						return null;
					}
					if ( response.Trim() == string.Empty ) return new JObject();
					JToken token;
					try {
						token = JToken.Parse( response );
					} catch ( Exception ) {
						onConsole?.Invoke( $"wscommand {command} invalid response {response}..." );
						return new JObject { ["error"] = response };
					}
					return token as JObject ?? new JObject { ["result"] = token };
				} catch ( Exception ex) {
					onException?.Invoke( "wscommand " + command, ex );
				}
				return null;
			}
		}

		/// <summary>
		/// Sends [[nodevalues]], or [thingnodes,[nodevalues]] when things are given. It then
		/// requests a poll whatever the outcome and returns whether the hub reported no error.
		/// </summary>
		internal bool wscommand( string command, JToken thingnodes, string nodevalues ) {
			onConsole?.Invoke( $"wscommand {command} {thingnodes} {nodevalues}" );
			JToken data = thingnodes == null ?
				new JArray( new JArray( nodevalues ) ) :
				new JArray( thingnodes, new JArray( nodevalues ) );
			bool changed = wscommand( command, data );
			Refresh();
			return changed;
		}

		internal bool wscommand( string command, string nodevalue ) {
			onConsole?.Invoke( $"wscommand {command} {nodevalue}" );
			bool changed = wscommand( command, new JArray( new JValue( nodevalue ) ) );
			Refresh();
			return changed;
		}

		/// <summary>
		/// Builds "{command:data}" in quote-light notation and sends that text as the command with
		/// the 10 second timeout. A no-error reply counts as success without its result being
		/// checked. For heating_on on zone Lounge the text is {'heating_on':['Lounge']}.
		/// </summary>
		bool wscommand( string command, JToken data ) {
			onConsole?.Invoke( $"wscommand {command}" );
			string text = "{" + relaytext( command ) + ":" + relaytext( data ) + "}";
			JObject wsresult = wscommand( text, cTimeout );
			if ( wsresult == null ) return false;
			string error = wsresult["error"].text(string.Empty, false);
			if ( error == string.Empty ) return true;
			onError?.Invoke( $"wscommand {command} returned {error}" );
			return false;
		}

		/// <summary>
		/// Arrays and objects are rebuilt element by element with bare property names. Strings go
		/// through the string overload, and other values use Json.NET's compact form.
		/// </summary>
		static string relaytext( JToken token ) {
			switch ( token.Type ) {
				case JTokenType.Array: 
					return "[" + string.Join( ",", token.Select( relaytext ) ) + "]";
				case JTokenType.Object:
					return "{" + string.Join( ",", ( (JObject)token ).Properties().Select( t => t.Name + ":" + relaytext( t.Value ) ) ) + "}";
				case JTokenType.String:
					return relaytext( (string)token );
				default: 
					return token.ToString( Formatting.None );
			}
		}
		static string relaytext( string text ) {
			// Text without an apostrophe is single-quoted. Text with one becomes a double-quoted
			// JSON string, so Kid's Room is sent as "Kid's Room".
			if ( text.IndexOf( '\'' ) < 0 ) return "'" + text.Replace( "'", @"\'" ) + "'";
			return new JValue( text ).ToString( Formatting.None );	// " format prevents us inserting quotes around the string
		}

		/// <summary>
		/// Fails when there is no reply, an error, or a result that isn't an array. A marker is
		/// saved only after its reload succeeds, so a failed reload retries next poll. A failed
		/// reload still lets the node update run and returns true.
		/// </summary>
		bool refreshlist(){
			onConsole?.Invoke("refreshlist");
			JObject config = wscommand("DoAction GET SETTINGS HOSTINFO", cTimeout );
			if ( config == null || config[ "error" ] != null || !(config[ "result" ] is JArray) ) {
				if ( config != null ) onConsole?.Invoke( $"refreshlist bad JSON: {config.ToString( Formatting.None )}" );
				return false;
			}
			string cachebase = config[ "LASTCHANGE_STATE_BASE" ].text(string.Empty, false);
			// The two node markers are joined so a change in either one triggers a reload.
			string cachenodes = config[ "LASTCHANGE_STATE_NODES" ].text(string.Empty, false) + ":" + config[ "LASTCHANGE_STATE_ZONETHINGS" ].text(string.Empty, false);
			if ( cachebase != _cachebase && wsglobals() ) {
				_cachebase = cachebase;
			}
			if ( cachenodes != _cachenodes && wszonethings() ) {
				_cachenodes = cachenodes;
			}
			wsthings( (JArray)config[ "result" ] );
			return true;
		}

		bool wsglobals(){
			onConsole?.Invoke("wsglobals");
			JObject globals = wscommand("GetConfig", cTimeout ); 
			if ( globals == null || globals["error"] != null ) return false;
			// Fahrenheit only when the result reads F in any case; a missing result defaults to
			// Celsius.
			isCelsius = !string.Equals( globals["result"].text("C", false), "F", StringComparison.OrdinalIgnoreCase );
			HubType = (int)( globals["hublet"].number(false) ?? HubType );
			var version = globals["version"].number(false) ?? 0;
			// Half degrees apply from hub type 3 or from version 2135. Type 2 with version 2100
			// gives false. A missing hublet keeps the previous HubType.
			halfDegrees = HubType >= 3 || version >= 2135;
			Model = modelname(HubType);
			if ( version > 0 ) FirmwareVersion = version.ToString();
			return true;
		}
		static string modelname( int hubtype ) {
			switch ( hubtype ) {
				case 1: return "TM2";
				case 2: return "TLS";
				case 3: return "Multimodule"; 
				case 6: return "WifiSTAT";
			}
			return "TM2";
		}

		/// <summary>
		/// Replaces the whole thing map on success and keeps the old one on error. Properties that
		/// aren't objects are skipped.
		/// </summary>
		bool wszonethings(){
			onConsole?.Invoke("wszonethings");
			JObject things = wscommand("DoAction GET THING", cTimeout );
			if ( things == null || things["error"] != null ) return false;
			lock ( _lock ) {
				_things.Clear();
				foreach ( JProperty thing in things.Properties() ) if ( thing.Value is JObject ) _things[ thing.Name ] = (JObject)thing.Value;
			}
			return true;
		}

		/// <summary>
		/// Each node needs node_no or node, otherwise it is skipped. Type and id come from the node
		/// first, then from the matching thing; failing both, type is 0 and id is "zone" plus the
		/// number, so node_no 3 gives zone3. onUpdate fires only when the device's ToString text
		/// changes, so ToString must include every field worth reporting.
		/// </summary>
		void wsthings( JArray nodes ){
			onConsole?.Invoke( $"wsthings {nodes.Count}" );
			foreach ( JObject node in nodes.OfType<JObject>() ) {
				string nn = node[ "node_no" ].text(string.Empty, false);
				if ( nn == string.Empty ) nn = node[ "node" ].text(string.Empty, false);
				if ( nn == string.Empty ) continue;
				JObject thing;
				lock ( _lock ) _things.TryGetValue( nn, out thing );
				int type = (int)( node[ "th_type" ].number(false) ?? (thing?[ "th_type" ].number(false) ?? 0 ));
				string id = ( (int?)( node[ "thingno" ].number(false) ?? thing?[ "thingno" ].number(false) ) )?.ToString() ?? "zone" + nn;
				bool add = false;
				bool wsadd;
				SOLNOTECBaseDevice device;
				lock ( _lock ) {
					wsadd = _wsadd;
					if ( !_devices.TryGetValue( id, out device ) ) {
						// New devices wait until both markers are loaded, so the globals they
						// depend on are known.
						if ( _cachebase == string.Empty || _cachenodes == string.Empty ) continue;
						device = newdevice( id, nn, type, node );
						// Unsupported types are not stored, so they are tried again and skipped on
						// every poll.
						if ( device == null ) continue;
						_devices[ id ] = device;
						add = true;
					}
				}
				if ( !( device is ICPLLCHeatmiserDevice wshdevice ) ) continue;
				var before = device.ToString();
				wshdevice.ws( nn, node );
				if ( add ) {
					if ( wsadd ) onAdd?.Invoke( device );
				} else if ( device.ToString() != before ) onUpdate?.Invoke( device );
			}
		}

		/// <summary>
		/// Type 6 becomes a plug and 14 a sensor, and types 5, 9, 10, 15 and 25 are ignored. Any
		/// other type becomes a thermostat only when not flagged as a sensor and carrying
		/// temperature or setting. The thermostat takes the unit and half-degree setting current at
		/// creation.
		/// </summary>
		SOLNOTECBaseDevice newdevice( string id, string name, int type, JObject node ) {
			onConsole?.Invoke( string.Format( "newdevice {0} {1} {2}", id, name, type ) );
			SOLNOTECBaseDevice device = null;
			switch ( type ) {
				case 6:
					device = new HeatmiserPlug( this, id, name, type );
					break;
				case 14:
					device = new HeatmiserSensor( this, id, name, type );
					break;
				case 5:
				case 9:
				case 10:
				case 15:
				case 25:
					break;
				default:
					if ( ! ( node["is_sensor"]!=null && node["is_sensor"].flag()==true ) )
						if ( node["temperature"]!=null || node["setting"]!=null ) 
							device = new HeatmiserThermostat( this, id, name, type, isCelsius, halfDegrees );
					break;
			}
			if ( device == null ) onConsole?.Invoke( string.Format( "newdevice {0} type {1} not supported", name, type ) );
			else device.onConsole = onConsole;
			return device;
		}

		/// <summary>
		/// Only asks the poller to run; the actual work happens in OnRefreshTimedOut.
		/// </summary>
		public void Refresh(){
			onConsole?.Invoke("Refresh");
			_polling.PollNow();
		}

		/// <summary>
		/// Success resets the error count and marks the hub online. Each failure counts and backs
		/// off the poller. At the threshold, each still-available device is marked unavailable and
		/// reported once; the filter keeps devices already unavailable from being reported again.
		/// </summary>
		void OnRefreshTimedOut() {
			onConsole?.Invoke("OnRefreshTimedOut");
			try {
				if ( refreshlist() ) {
					_errors = 0;
					isOnline = true;
					_polling.Succeeded();
				} else {
					_errors += 1;
					_polling.Failed();
					if ( _errors >= missedPolls ) {
						isOnline = false;
						foreach ( var device in Devices.Where( d=>d.isAvailable ) ) {
							device.isAvailable = false;
							onUpdate?.Invoke( device );
						}
					}
				}
			} catch ( Exception ex ) {
				onException?.Invoke( "OnRefreshTimedOut", ex );
			}
		}
		/// <summary>
		/// These fall back to the given default when the key gives no value.
		/// </summary>
		internal static double nodenumber( JObject node, string key, double missing) {
			return node[key].number(false) ?? missing;
		}
		internal static bool nodeflag( JObject node, string key, bool missing) {
			return node[key].flag() ?? missing;
		}
		internal static string nodetext( JObject node, string key, string missing) {
			return node[key].text(missing, false);
		}
	}

	/// <summary>
	/// A switchable plug addressed by its zone name. Its state comes from polled nodes, and
	/// switching goes through hub commands.
	/// </summary>
	public class HeatmiserPlug : SOLNOTECRelayDevice, ICPLLCHeatmiserDevice {

		readonly SOLNOTECHeatmiser _hub;
		string            _zone = string.Empty;
		int               _type = 0;
		bool              _manual = false;

		internal HeatmiserPlug( SOLNOTECHeatmiser hub, string id, string zone, int type ) {
			_hub = hub;
			ID = id;
			Zone = zone;
			Name = zone;
			DeviceType = type;
			Manufacturer = "Heatmiser";
			Model = "HWP";
		}
		public string Zone {
			get { return _zone; }
			private set { _zone = value; }
		}
		public int DeviceType {
			get { return _type; }
			private set { _type = value; }
		}
		public bool manual {
			get { return _manual; }
			private set { _manual = value; }
		}
		public override string ToString() {
			return string.Format( "{0}, Name={1}, isOn={2}, manual={3}, isAvailable={4}", base.ToString(), Name, isOn, manual, isAvailable );
		}
		void ICPLLCHeatmiserDevice.ws( string name, JObject node ) {
			onConsole?.Invoke( "ws " + Name );
			Zone = name;
			Name = name;
			// The plug is available unless the node is flagged as a sensor, and manual is set by
			// either timer override or away mode.
			isAvailable = !SOLNOTECHeatmiser.nodeflag( node, "is_sensor", false );
			isOn = SOLNOTECHeatmiser.nodeflag( node, "heating_on", false );
			manual = SOLNOTECHeatmiser.nodeflag( node, "timer_override_mode", false ) || SOLNOTECHeatmiser.nodeflag( node, "away_mode", false );
		}
		public override void setOn() {
			onConsole?.Invoke( $"setOn {Name}" );
			setonoffrelay( true );
		}
		public override void setOff() {
			onConsole?.Invoke( $"setOff {Name}" );
			setonoffrelay( false );
		}
		/// <summary>
		/// Close maps to on and open to off.
		/// </summary>
		public override void setClose() {
			setOn();
		}
		public override void setOpen() {
			setOff();
		}
		/// <summary>
		/// Sends timer_override_mode first and stops if it fails, then heating_on to switch on or
		/// zone_onoff to switch off. Each call requests a refresh, so a full switch asks for two
		/// polls.
		/// </summary>
		void setonoffrelay( bool state ) {
			onConsole?.Invoke( $"setonoffrelay {Name} {state}" );
			if ( !_hub.wscommand( "timer_override_mode", Zone ) ) return;
			_hub.wscommand( state ?"heating_on":"zone_onoff", Zone );
		}
	}

	/// <summary>
	/// A read-only temperature reader updated from polled nodes.
	/// </summary>
	public class HeatmiserSensor : SOLNOTECSensorDevice, ICPLLCHeatmiserDevice {

		readonly SOLNOTECHeatmiser _hub;
		string            _zone = string.Empty;
		int               _type = 0;
		bool              _lowBattery = false;

		internal HeatmiserSensor( SOLNOTECHeatmiser hub, string id, string zone, int type ) {
			_hub = hub;
			ID = id;
			Zone = zone;
			Name = zone;
			DeviceType = type;
			Manufacturer = "Heatmiser";
			Model = "RFF";
			isReadOnly = true;
			hasTemperature = true;
		}
		public string Zone {
			get { return _zone; }
			private set { _zone = value; }
		}
		public int DeviceType {
			get { return _type; }
			private set { _type = value; }
		}
		public bool lowBattery {
			get { return _lowBattery; }
			private set { _lowBattery = value; }
		}
		public override string ToString() {
			return string.Format( "{0}, Name={1}, temperature={2}, isCelsius={3}, lowBattery={4}, isAvailable={5}", base.ToString(), Name, temperature, isCelsius, lowBattery, isAvailable );
		}
		void ICPLLCHeatmiserDevice.ws( string name, JObject node ) {
			onConsole?.Invoke( "ws " + Name );
			Zone = name;
			Name = name;
			isAvailable = !SOLNOTECHeatmiser.nodeflag( node, "no_response", false );
			lowBattery = SOLNOTECHeatmiser.nodeflag( node, "sensor_battery", false );
			// The unit is copied from the hub on every poll, so it follows a change in the hub's
			// setting.
			isCelsius = _hub.isCelsius;
			double temp = SOLNOTECHeatmiser.nodenumber( node, "temperature", double.NaN );
			// A missing temperature keeps the last reading.
			if ( !double.IsNaN( temp ) ) temperature = temp;
		}
	}
}
