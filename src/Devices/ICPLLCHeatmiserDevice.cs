/*
 * A device that SOLNOTECHeatmiser updates from each polled node; name is the node's zone.
 */
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {
	public interface ICPLLCHeatmiserDevice {
		void ws( string name, JObject node );
	}
}
