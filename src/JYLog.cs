using System.Diagnostics;

namespace JYUSB61901
{
	/// <summary>
	/// 日志级别
	/// </summary>
	public enum JYLogLevel
	{
		/// <summary>
		/// 调试信息
		/// </summary>
		DEBUG,
		/// <summary>
		/// 警告
		/// </summary>
		WARN,
		/// <summary>
		/// 错误
		/// </summary>
		ERROR
	}

	/// <summary>
	/// 驱动日志，经System.Diagnostics.Trace输出
	/// </summary>
	public static class JYLog
	{
		/// <summary>
		/// 输出指定级别的格式化日志
		/// </summary>
		/// <param name="level">日志级别</param>
		/// <param name="format">格式</param>
		/// <param name="args">格式参数</param>
		public static void Print(JYLogLevel level, string format, params object[] args)
		{
			Trace.WriteLine(string.Format(format, args), level.ToString());
		}

		/// <summary>
		/// 输出DEBUG级别的格式化日志
		/// </summary>
		/// <param name="format">格式</param>
		/// <param name="args">格式参数</param>
		public static void Print(string format, params object[] args)
		{
			Print(JYLogLevel.DEBUG, format, args);
		}
	}
}
