/*
 * Watches one flag file: isSet while the file exists. Start reads it at once and then once a
 * second, and onChanged(isSet) is called on each change, the first one included when the file is
 * already there. Dispose stops watching.
 */
using System;

namespace SOLNOTEC.Support
{
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		private readonly string folder;
		private readonly string name;
		private bool isSetValue = false;
		private readonly SOLNOTECPolling poll = new SOLNOTECPolling();

		public SOLNOTECFileFlag(string folder, string name)
		{
			this.folder = folder;
			this.name = name;
			poll.onTimedout = Check;
		}

		public bool isSet { get { return isSetValue; } }
		private void setIsSet(bool value) { isSetValue = value; }

		public void Start()
		{
			poll.onException = onException;
			Check();
			poll.Start(1);
		}

		public void Dispose()
		{
			poll.Dispose();
		}

		private void Check()
		{
			bool value;
			try
			{
				value = SOLNOTECFile.Exists(folder, name);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECFileFlag.Check", e);
				return;
			}
			if (value == isSet) return;
			setIsSet(value);
			try
			{
				onChanged?.Invoke(value);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECFileFlag.onChanged", e);
			}
		}
	}
}
