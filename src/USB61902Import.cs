/*
 * Declares the usb-dask64.dll functions the driver calls through P/Invoke, plus the AdvanceOption
 * enum. Each function returns a short status. The other files treat a negative status as an error
 * code; for example, the board lookup logs and gives up when UD_Register_Card returns below zero.
 * Counts, flags and voltages come back through out parameters. Sample data moves through IntPtr
 * buffers that the caller allocates.
 */
using System;
using System.Runtime.InteropServices;

namespace JYUSB61901
{
	/// <summary>
	/// 异步采集方式
	/// </summary>
	public enum AdvanceOption : ushort
	{
		/// <summary>
		/// 异步（中断）方式
		/// </summary>
		Int = 2
	}

	/// <summary>
	/// UD-DASK库（usb-dask64.dll）中本驱动调用的函数
	/// </summary>
	public static class USB61902Import
	{
		/// <summary>
		/// Every import resolves against this one file name, so the library must be found under it
		/// by the platform's DLL search. No CallingConvention is set, so DllImport uses the
		/// platform default.
		/// </summary>
		const string DllName = "usb-dask64.dll";

		/// <summary>
		/// 注册板卡，返回板卡句柄或负的错误码
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_Register_Card(ushort cardType, ushort cardNum);

		/// <summary>
		/// 配置通道方式、时钟源与触发
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_1902_Config(ushort card, ushort configCtrl, ushort trigCtrl, uint trigLevel,
			uint reTriggerCount, uint delayCount);

		/// <summary>
		/// 设置扫描间隔与采样间隔（时基周期数）
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_1902_CounterInterval(ushort card, uint scanInterval, uint sampleInterval);

		/// <summary>
		/// 开启或关闭双缓冲模式
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncDblBufferMode(ushort card, bool enable);

		/// <summary>
		/// 开始多通道异步采集
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_ContReadMultiChannels(ushort card, ushort numChans, ushort[] chans,
			ushort[] adRanges, IntPtr buffer, uint readCount, double sampleRate, ushort syncMode);

		/// <summary>
		/// 查询异步采集是否结束及已采集个数
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncCheck(ushort card, out byte stopped, out uint accessCount);

		/// <summary>
		/// 结束异步采集，返回已采集个数
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncClear(ushort card, out uint accessCount);

		/// <summary>
		/// 查询双缓冲的下一半是否就绪
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncDblBufferHalfReady(ushort card, out byte halfReady, out byte stopped);

		/// <summary>
		/// 将就绪的一半双缓冲拷贝到buffer
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncDblBufferTransfer(ushort card, IntPtr buffer);

		/// <summary>
		/// 查询重触发的下一块数据是否就绪
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncReTrigNextReady(ushort card, out byte ready, out byte stopped,
			out uint transferCount);

		/// <summary>
		/// 将已采集的第offset至offset+count-1个数据拷贝到buffer的相同位置
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_AsyncBufferTransfer(ushort card, IntPtr buffer, uint offset, uint count);

		/// <summary>
		/// 读取各通道的一次扫描
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_ReadMultiChannels(ushort card, ushort numChans, ushort[] chans,
			ushort[] adRanges, ushort[] values);

		/// <summary>
		/// 将AD码值按量程换算为电压
		/// </summary>
		[DllImport(DllName)]
		public static extern short UD_AI_VoltScale(ushort card, ushort adRange, ushort reading, out double voltage);
	}
}
