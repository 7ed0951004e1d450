/*
 * Supplies category-tagged loggers that all write through one shared backend. GetLogger wraps the
 * single LoggerFactory instance in a CategoryLogger, which prepends "category : " and forwards the
 * call. LoggerFactory forwards every call to the static logger, so SetLogger also redirects
 * category loggers made earlier. ConsoleLogger subclasses filter by the global LogLevel, fill
 * "{n}" placeholders and print to the console, the Unity log or an in-memory string.
 */
using System;

namespace ObtaNo.Util.Logging
{
	public class LoggerFactory: ILogger
	{
		private static ILogger logger;

		private static ILogger instance;

		public static LogLevel LogLevel = LogLevel.DEBUG;
		static LoggerFactory ()
		{

			// If creating the Unity logger throws, the static constructor falls back to the
			// console-writing SystemLogger.
			try {
				CreateLogger();
			
				logger = new UnityLogger ();
			} catch (Exception) {
				logger = new SystemLogger ();
			}

			// The instance is created last; every CategoryLogger holds it and so reaches whatever
			// backend is current at call time.
			instance = new LoggerFactory ();
		}

		static void CreateLogger() {
		}

		public static ILogger GetLogger (string category)
		{
			// Restores a Unity logger if SetLogger(null) cleared the backend.
			if (logger == null) {
				logger = new UnityLogger ();
			}
			
			return new CategoryLogger (category, instance);
		}

		public static void SetLogger (ILogger l)
		{
			logger = l;
		}

		public void Info ()
		{
			logger.Info ("");
		}

		public void Info (string message)
		{
			logger.Info (message, (object[])null);
		}

		public void Info (string message, params object[] paramsList)
		{
			
			logger.Info (message, paramsList);
		}

		public void Debug ()
		{
			logger.Debug ("");
		}
		
		public void Debug (string message)
		{
			logger.Debug (message, (object[])null);
		}
		
		public void Debug (string message, params object[] paramsList)
		{
			logger.Debug (message, paramsList);
		}
		
		public void Warn ()
		{
			logger.Warn ("");
		}
		
		public void Warn (string message)
		{
			logger.Warn (message, (object[])null);
		}
		
		public void Warn (string message, params object[] paramsList)
		{
			logger.Warn (message, paramsList);
		}
		
		public void Error ()
		{
			logger.Error ("");
		}
		
		public void Error (string message)
		{
			logger.Error (message, (object[])null);
		}
		
		public void Error (string message, params object[] paramsList)
		{
			logger.Error (message, paramsList);
		}

		public void Print(string prefix, string message, object[] paramsList) {
		
		}
	}
	
	public class ConsoleLogger : ILogger
	{
		public void Info ()
		{
			Info ("");
		}

		public void Info (string message)
		{
			Info (message, (object[])null);
		}

		public void Info (string message, params object[] paramsList)
		{
			// A message prints only when the global LoggerFactory.LogLevel compares at or below
			// the level of the call, so raising the global level silences lower levels; each level
			// method applies this same check.
			if (LoggerFactory.LogLevel <= LogLevel.INFO)
				Print ("INFO", message, paramsList);
		}

		public void Debug ()
		{
			Debug ("");
		}
		
		public void Debug (string message)
		{
			Debug (message, (object[])null);
		}
		
		public void Debug (string message, params object[] paramsList)
		{
			if (LoggerFactory.LogLevel <= LogLevel.DEBUG) {
				Print ("DEBUG", message, paramsList);
			}
		}
		
		public void Warn ()
		{
			Warn ("");
		}
		
		public void Warn (string message)
		{
			Warn (message, (object[])null);
		}
		
		public void Warn (string message, params object[] paramsList)
		{
			if (LoggerFactory.LogLevel <= LogLevel.WARN)
				Print ("WARN", message, paramsList);
		}
		
		public void Error ()
		{
			Error ("");
		}
		
		public void Error (string message)
		{
			Error (message, (object[])null);
		}
		
		public void Error (string message, params object[] paramsList) {
			if (LoggerFactory.LogLevel <= LogLevel.ERROR)
				Print ("ERROR", message, paramsList);
		}

		protected string BuildString(string message, object[] paramsList) {
			// With a null list the message comes back untouched, braces included.
			if (paramsList == null) {
				return message;
			}

			System.Text.StringBuilder sb = new System.Text.StringBuilder(message);
			for(int i=0;i<paramsList.Length;i++) {
				// Each "{i}" is replaced literally with the argument's string form, so "x={0},
				// y={1}" with [3, null] becomes "x=3, y="; a format specifier such as "{0:N2}" is
				// not recognised and stays as written.
				sb.Replace("{"+i+"}", Convert.ToString(paramsList[i]));
			}
			return sb.ToString();
		}

		/// <summary>
		/// The base does nothing, so a ConsoleLogger used directly filters messages but outputs
		/// none.
		/// </summary>
		public virtual void Print(string prefix, string message, object[] paramsList) {
			
		}
	}
	
	public class SystemLogger : ConsoleLogger
	{
		public override void Print(string prefix, string message, object[] paramsList) {
			// The prefix and timestamp are joined before substitution, so they also pass through
			// placeholder replacement.
			Console.WriteLine(
				BuildString(prefix + ":" + DateTime.Now + ": " + message, paramsList)
			);
		}
	}
	
	public class UnityLogger : ConsoleLogger
	{
		public override void Print(string prefix, string message, object[] paramsList) {
			// Errors go to LogError without the "ERROR:" prefix; every other level goes to
			// Debug.Log with its prefix.
			if (prefix.Equals ("ERROR"))
				UnityEngine.Debug.LogError (BuildString(DateTime.Now + ": " + message, paramsList));
			else
				UnityEngine.Debug.Log (BuildString(prefix + ":" + DateTime.Now + ": " + message, paramsList));
		}
	}

	public class InGameLogger : ConsoleLogger {
		protected string output = "";
		public string Output {
			get { return this.output; }
		}

		public override void Print(string prefix, string message, object[] paramsList) {
			string str = BuildString(prefix + ":" + DateTime.Now + ": " + message, paramsList);
			// The newest line goes first, and all earlier output is kept.
			output = str + "\n" + output;
		}
	}

	public class CategoryLogger : ILogger
	{
		private string category;
		private ILogger logger;

		public CategoryLogger (string category, ILogger logger)
		{
			this.category = category;
			this.logger = logger;
		}

		protected string PrependCategory (string message)
		{
			// With category "UDPDiscoveryService", the message "hi" becomes "UDPDiscoveryService :
			// hi" before the backend adds its own prefix and time.
			return category + " : " + message;
		}

		public void Info ()
		{
			logger.Info (PrependCategory (""));
		}

		public void Info (string message)
		{
			// This form reaches LoggerFactory as a null parameter list, so no placeholders are
			// filled.
			logger.Info (PrependCategory (message));
		}

		public void Info (string message, params object[] paramsList)
		{
			logger.Info (PrependCategory (message), paramsList);
		}

		public void Debug ()
		{
			logger.Debug (PrependCategory (""));
		}

		public void Debug (string message)
		{
			logger.Debug (PrependCategory (message));
		}

		public void Debug (string message, params object[] paramsList)
		{
			logger.Debug (PrependCategory (message), paramsList);
		}

		public void Warn ()
		{
			logger.Warn (PrependCategory (""));
		}

		public void Warn (string message)
		{
			logger.Warn (PrependCategory (message));
		}

		public void Warn (string message, params object[] paramsList)
		{
			logger.Warn (PrependCategory (message), paramsList);
		}

		public void Error ()
		{
			logger.Error (PrependCategory (""));
		}

		public void Error (string message)
		{
			logger.Error (PrependCategory (message));
		}

		public void Error (string message, params object[] paramsList)
		{
			logger.Error (PrependCategory (message), paramsList);
		}

		public void Print(string prefix, string message, object[] paramsList) {

		}
	}
}
