// Stand-in for the host's SDK (Ixtelin.Emily.Common): logging and the singleton that the module uses.
using System;

namespace Ixtelin.Emily.Common
{
	public interface ILogger
	{
		void Debug(string format, params object[] args);
	}

	/// <summary>
	/// Hands each message on to log4net's logger for the given type.
	/// </summary>
	public class Log4netLogger : ILogger
	{
		private readonly log4net.ILog _log;

		public Log4netLogger(Type type)
		{
			_log = log4net.LogManager.GetLogger(type);
		}

		public void Debug(string format, params object[] args)
		{
			if (0 == args.Length)
			{
				_log.Debug(format);
			}
			else
			{
				_log.DebugFormat(format, args);
			}
		}
	}

	public class Singleton<T> where T : new()
	{
		private static readonly T instance = new T();

		public static T Instance
		{
			get { return instance; }
		}
	}
}
