// Stand-in for the logger the plug-in writes to: one line a call on standard error.
using System;

namespace BugsHandler
{
	public enum LogInfoLevel { DebugMessage, WarningMessage }

	public class BugsHandler
	{
		public void Log(LogInfoLevel level, string message, string source)
		{
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1}: {2} [{3}]", DateTime.Now, level, message, source);
		}

		public void Log(Exception e, string source)
		{
			Console.Error.WriteLine("{0:HH:mm:ss.fff} {1}: {2} [{3}]", DateTime.Now, e.GetType().Name, e.Message, source);
		}
	}
}
