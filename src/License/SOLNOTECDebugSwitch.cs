/*
 * Decides whether debug output is on for one module and starts a logger when it turns on. Debug is
 * on when any source says so: the atStart argument, a flag file named after the assembly, a global
 * flag file, or the optional alsoOn callback. Start polls alsoOn with period 30, but only if
 * alsoOn was assigned before Start is called. Every change in a source goes through CheckIfOn,
 * which recomputes the combined state under a lock and reports only real changes through
 * onChanged. Dispose stops the polling, the flags and the logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{

		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		public Action<string> onConsole;
		public Func<bool> alsoOn;
		private bool isOnValue = false;
		private Assembly assemblyValue;
		private string moduleValue;
		private bool atStart = false;
		private SOLNOTECFileFlag fileFlag;
		private SOLNOTECFileFlag globalFlag;
		private SOLNOTECPolling otherPoll;
		private bool otherOn = false;
		private bool disposed = false;
		private SOLNOTECLogger loggerValue = new SOLNOTECLogger();
		private string driverVersionValue = @"-";
		private object locker = new object();
		
		/// <summary>
		/// With atStart true, debug can never turn off, because CheckIfOn includes atStart in every
		/// recalculation.
		/// </summary>
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			assemblyValue = assembly;
			moduleValue = module;
			this.atStart = atStart;
			setIsOn(atStart);
			if (isOn) LoggerStart();
		}

		public SOLNOTECLogger Logger { get { return loggerValue; } }
		public bool isOn { get { return isOnValue; } }
		private void setIsOn(bool value) { isOnValue = value; }
		public string driverVersion { get { return driverVersionValue; } }
		private void setDriverVersion(string value) { driverVersionValue = value; }

		public void Dispose()
		{
			onConsole?.Invoke(@"SOLNOTECDebug.Dispose()");
			disposed = true;
			otherPoll?.Dispose();
			fileFlag?.Dispose();
			globalFlag?.Dispose();
			Logger?.Stop();
		}

		public void Start()
		{
			string asm = assemblyValue.GetName().Name;
			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(assemblyValue));
			// A driver version that cannot be read shows as "-" in console lines.
			if (driverVersion == string.Empty) setDriverVersion(@"-");
			onConsole?.Invoke(@"SOLNOTECDebugSwitch.Start(" + asm + @")");
			if (atStart) CrestronConsole.PrintLine(moduleValue + @" (" + driverVersion + @"): DEBUG PERMANENTLY ON");
			fileFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cCBDebug, asm);
			globalFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cCBDebug, SOLNOTECLicensePaths.cFlagGlobal);
			foreach (SOLNOTECFileFlag value in new[] { fileFlag, globalFlag })
			{
				value.onException = FlagException;
				value.onChanged = CheckIfOn;
				value.Start();
			}
			if (alsoOn == null) return;
			otherPoll = new SOLNOTECPolling();
			otherPoll.lowPriority = false;
			otherPoll.onException = PollException;
			otherPoll.onTimedout = () => Poll();
			otherPoll.Start(30);
			Poll();
		}

		private void Poll()
		{
			if (disposed) return;
			// A callback that throws counts as off, and only a change from the last polled value
			// triggers a recalculation.
			bool value = false;
			try
			{
				value = alsoOn?.Invoke() ?? false;
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECDebugSwitch.Poll has exception", e);
			}
			if (value == otherOn) return;
			otherOn = value;
			CheckIfOn();
		}

		public void Log(string message)
		{
			Logger.Log(message);
		}

		private void CheckIfOn()
		{
			onConsole?.Invoke(@"SOLNOTECDebugSwitch.CheckIfOn()");
			if (disposed) return;
			bool value;
			lock (locker)
			{
				// Turning off only clears isOn and prints a line; a logger started by an earlier
				// turn-on keeps running until Dispose.
				value = (atStart || otherOn || (fileFlag?.isSet ?? false) || (globalFlag?.isSet ?? false));
				if (value == isOn) return;
				CrestronConsole.PrintLine(moduleValue + @" (" + driverVersion + @"): DEBUG " + (value ? @"ON" : @"OFF"));
				setIsOn(value);
				if (value)
				{
					LoggerStart();
				}
			}
			onChanged?.Invoke(value);
		}

		private void LoggerStart()
		{
			Logger.Start();
			// The console printer is attached only when no display handler is set, so a handler
			// assigned beforehand is kept.
			if (Logger.displayMessage == null) Logger.displayMessage = PrintLine;
		}
		
		private void FlagException(string location, Exception e)
		{
			onException?.Invoke(location, e);
		}

		private void CheckIfOn(bool b) { CheckIfOn(); }
		private void PollException(string location, Exception e) { onException?.Invoke(location, e); }
		private void PrintLine(string s) { CrestronConsole.PrintLine(moduleValue + @" (" + s); }
	}
}
