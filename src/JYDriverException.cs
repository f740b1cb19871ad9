using System;
using System.Collections.Generic;

namespace JYUSB61901
{
	/// <summary>
	/// 驱动内部函数的返回码：0为成功，负数为错误
	/// </summary>
	public static class JYErrorCode
	{
		/// <summary>
		/// 无错误
		/// </summary>
		public const int NoError = 0;
		/// <summary>
		/// 参数错误
		/// </summary>
		public const int ErrorParam = (int)JYDriverExceptionPublic.ErrorParam;
		/// <summary>
		/// 当前状态或配置下不能调用
		/// </summary>
		public const int CannotCall = (int)JYDriverExceptionPublic.CannotCall;
	}

	/// <summary>
	/// 驱动异常的错误码
	/// </summary>
	public enum JYDriverExceptionPublic
	{
		/// <summary>
		/// 初始化失败
		/// </summary>
		InitializeFailed = -1,
		/// <summary>
		/// 超时
		/// </summary>
		TimeOut = -2,
		/// <summary>
		/// 参数错误
		/// </summary>
		ErrorParam = -3,
		/// <summary>
		/// 调用顺序错误
		/// </summary>
		IncorrectCallOrder = -4,
		/// <summary>
		/// 当前状态或配置下不能调用
		/// </summary>
		CannotCall = -5,
		/// <summary>
		/// 用户缓冲区错误
		/// </summary>
		UserBufferError = -6,
		/// <summary>
		/// 缓冲区溢出
		/// </summary>
		BufferOverflow = -7
	}

	/// <summary>
	/// 驱动抛出的异常，ErrorCode为其错误码
	/// </summary>
	public class JYDriverException : Exception
	{
		/// <summary>
		/// 错误码：JYDriverExceptionPublic的值，或UD-DASK函数返回的负数
		/// </summary>
		public int ErrorCode { get; }

		/// <summary>
		/// 以错误码构造异常
		/// </summary>
		/// <param name="code">错误码</param>
		public JYDriverException(JYDriverExceptionPublic code) : this((int)code, code.ToString())
		{
		}

		/// <summary>
		/// 以错误码和格式化的说明构造异常
		/// </summary>
		/// <param name="code">错误码</param>
		/// <param name="format">说明的格式</param>
		/// <param name="args">格式参数</param>
		public JYDriverException(JYDriverExceptionPublic code, string format, params object[] args)
			: this((int)code, string.Format(format, args))
		{
		}

		/// <summary>
		/// 以驱动函数返回的错误码构造异常
		/// </summary>
		/// <param name="code">错误码</param>
		public JYDriverException(int code) : this(code, "Driver error " + code)
		{
		}

		/// <summary>
		/// 以驱动函数返回的错误码和说明构造异常
		/// </summary>
		/// <param name="code">错误码</param>
		/// <param name="msg">说明</param>
		public JYDriverException(int code, string msg) : base(msg)
		{
			ErrorCode = code;
		}

		/// <summary>
		/// 包装线程中发生的异常，错误码取自内部的JYDriverException
		/// </summary>
		/// <param name="msg">说明</param>
		/// <param name="inner">内部异常</param>
		public JYDriverException(string msg, Exception inner) : base(msg, inner)
		{
			ErrorCode = (inner as JYDriverException)?.ErrorCode ?? 0;
		}
	}

	/// <summary>
	/// 收集采集线程和写文件线程中的异常，在调用者的线程上抛出
	/// </summary>
	public class JYDriverThreadExceptionManager
	{
		readonly Queue<JYDriverException> _exceptions = new Queue<JYDriverException>();

		/// <summary>
		/// 添加线程中发生的异常
		/// </summary>
		/// <param name="ex">异常</param>
		public void AppendThreadException(JYDriverException ex)
		{
			lock (_exceptions)
				_exceptions.Enqueue(ex);
		}

		/// <summary>
		/// 抛出最早收集的异常并将其移除，没有异常时直接返回
		/// </summary>
		public void ReportThreadExceptions()
		{
			JYDriverException ex;
			lock (_exceptions)
			{
				if (_exceptions.Count == 0) return;
				ex = _exceptions.Dequeue();
			}
			throw ex;
		}

		/// <summary>
		/// 清除所有收集的异常
		/// </summary>
		public void ClearThreadExceptions()
		{
			lock (_exceptions)
				_exceptions.Clear();
		}
	}
}
