namespace ObtaNo.Util.Logging
{
	public interface ILogger
	{
		void Info();
		void Info(string message);
		void Info(string message, params object[] paramsList);
		void Debug();
		void Debug(string message);
		void Debug(string message, params object[] paramsList);
		void Warn();
		void Warn(string message);
		void Warn(string message, params object[] paramsList);
		void Error();
		void Error(string message);
		void Error(string message, params object[] paramsList);
		void Print(string prefix, string message, object[] paramsList);
	}

	/// <summary>
	/// In this order: a logger prints the levels at or above LoggerFactory.LogLevel.
	/// </summary>
	public enum LogLevel { DEBUG, INFO, WARN, ERROR }
}
