/*
 * Runs analog-input acquisition on one board, found by board number. Callers set channels, rate,
 * mode, clock and trigger, then call Start. Start configures the device through USB61902Import and
 * launches a thread that polls the driver buffer and pushes raw short values into a circular
 * buffer. Read methods queue WaitEvents in EventQueue; the acquisition thread re-checks them after
 * each fetch, and the readers then dequeue and optionally scale to volts. In Record mode a second
 * thread writes blocks to a file and feeds a preview buffer. Worker-thread exceptions are stored
 * and rethrown on the caller's next public call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
namespace JYUSB61901
{
	/// <summary>
	/// 实现模拟信号采集相关功能的类
	/// </summary>
	public sealed class JYUSB61901AITask
	{
		//设备句柄
		readonly JYUSB61901Device _devHandle;

		// 每个双缓冲长度，单位：s
		const double _doubleBufferLength = 0.1;
		// AI已经启动标志
		bool _aiStarted;

		// 数据缓冲区
		CircularBuffer<short> _localBuffer;
		//预览数据缓冲区
		CircularBuffer<short> _localPreviewBuffer;
		//预览数据缓冲区访问的互斥锁
		Mutex _previewBufferLock;
		// 预览数据转换缓冲区
		short[,] _previewDataConvertBuffer;
		//记录数据包长度
		int _recordBlockSize;
		//采集线程
		Thread _thdAcquireData;
		//写文件线程
		Thread _thdWriteDataFile;
		//多线程异常管理器
		JYDriverThreadExceptionManager _threadException;
		//Task是否完成
		bool _taskDone;

		//Channels数组引用
		readonly ushort[][] _channelsArray;
		//采集结果数组
		ushort[][] _channelValuesArray;

		//WaitUntilDoneEvent引用
		WaitEvent _waitUntilDoneEvent;



		/// <summary>
		/// Record's FilePath, Mode and Length are read by Start and the write thread only when Mode
		/// is AIMode.Record.
		/// </summary>
		public AIRecord Record { get; } = new AIRecord();

		//用户AI线程同步对象
		readonly object _waitLock = new object();

		//双缓冲模式标志
		bool _enableAIDbfMode;
		//AI缓冲区长度
		uint _AIDoubleBuffSize;
		//AI Buffer
		IntPtr _AIReadbuffer_alignment;

		/// <summary>
		/// ConfigContAcq allocates this raw block and keeps a 16-byte-aligned pointer into it in
		/// _AIReadbuffer_alignment, which the driver calls use. Stop frees this original pointer.
		/// </summary>
		IntPtr _AIReadbuffer;

		//record file stream
		FileStream _fs;
		//record file writer
		BinaryWriter _wt;
		//Fetch次数计数器
		int _fetchCnt;
		//record计数器
		int _recordCnt;
		//FiniteRetrigger模式中，已经获取的Samples数目
		int _samplesFetchedPerChannel;
		//FiniteRetrigger模式中，实际调整过的采样率
		double _adjustedSampleRate;
		//AI_buffer Overflow
		bool _isOverflow;
		/// <summary>
		/// AIConfig sets this when a Finite task has a non-immediate trigger with a nonzero
		/// ReTriggerCount. It selects the retrigger branches in FetchBuffer and ThdAcquireData.
		/// </summary>
		bool _enableRetrigger;
		//已采集样本数
		double _recordedLength;
		//是否采集已经完成
		bool _recordDone;
		/// <summary>
		/// Counts the values, across all channels, already transferred in the single-buffer
		/// retrigger path. It serves as the driver offset for the next block and is reset by Start.
		/// </summary>
		int _finiteRetriggerFetchSamples = 0;
		/// <summary>
		/// Counts samples per channel. The circular buffer created by Start holds this many times
		/// Channels.Count values.
		/// </summary>
		int _bufLenInSamples;
		/// <summary>
		/// Once BufLenInSamples has been assigned, neither SampleRate nor Start replaces the length
		/// with the 20-second default. Start also rejects a user length below half a second of
		/// samples.
		/// </summary>
		bool _bufferLenSetByUser;
		/// <summary>
		/// AI类构造函数，初始化AI类的一些成员变量，检测设备是否可用
		/// </summary>
		/// <param name="boardNum">Board号</param>
		/// <exception cref="JYDriverException">JY_INITIALIZE_FAILED：初始化失败，可能是该对象已经被初始化过或者是board号不正确</exception>
		public JYUSB61901AITask(int boardNum)
		{
			//判断板卡号是否合法
			_devHandle = JYUSB61901Device.GetInstance((ushort) boardNum);
			// A null handle from GetInstance is the only board-number check made here.
			if (_devHandle == null)
				throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed,
					"Initialization failed, please check board number or connection.");

			// The defaults give a Finite task of 1024 samples per channel on an internal
			// rising-edge clock with an immediate trigger. No channels are added yet, so Start
			// fails until AddChannel is called.
			Channels=new List<AIChannel>();
			SamplesToAcquire = 1024;
			// This goes through the SampleRate setter. The stored rate is therefore rounded to an
			// integer divisor of the board clock, and the default buffer length becomes 20 seconds
			// of samples.
			SampleRate = 1E3;
			Mode = AIMode.Finite;
			ClockSource = AIClockSource.Internal;
			ClockEdge = AIClockEdge.Rising;
			Trigger = new AITrigger(AITriggerType.Immediate, AITriggerGate.None, 0, 0);

			// This empty buffer only serves AvailableSamples before the first Start, which
			// replaces it with one sized from _bufLenInSamples.
			_localBuffer=new CircularBuffer<short>();

			//通道数组
			_channelsArray = new ushort[_devHandle.SEChannelCount][];
			// Each jagged array keeps one preallocated array per possible channel count, and entry
			// i has i+1 elements. GetChannelArray and GetRangeArray pick entry Channels.Count-1,
			// so they return an array of exactly the channel count without allocating.
			for (var i = 0; i < _devHandle.SEChannelCount; i++)
				_channelsArray[i] = new ushort[i + 1];
			//量程数组
			_rangesArray = new ushort[_devHandle.SEChannelCount][];
			for (var i = 0; i < _devHandle.SEChannelCount; i++)
				_rangesArray[i] = new ushort[i + 1];
			//采集结果数组
			_channelValuesArray = new ushort[_devHandle.SEChannelCount][];
			for (var i = 0; i < _devHandle.SEChannelCount; i++)
				_channelValuesArray[i] = new ushort[i + 1];

			// The condition only reads _taskDone. The TaskDone setter also sets this event
			// directly, which releases WaitUntilDone.
			_waitUntilDoneEvent = new WaitEvent(() => _taskDone);
			// Holds the waits queued by readers and by the write thread. ActivateWaitEvents drains
			// it and sets each wait whose condition holds.
			EventQueue = new Queue<WaitEvent>(8);

			_bufferLenSetByUser = false;

			// Worker threads append exceptions here. Public methods call ReportThreadExceptions to
			// rethrow them on the caller's thread.
			_threadException = new JYDriverThreadExceptionManager();

		}
		/// <summary>
		/// Task是否完成属性
		/// </summary>
		bool TaskDone {
			get { return _taskDone; }
			// Setting true releases WaitUntilDone and forces every pending wait to fire on the
			// next ActivateWaitEvents. Setting false, which Start does, also marks the task as
			// started in every mode except Single.
			set {
				_taskDone = value;
				//主动激活构造函数里初始化的WaitEvent
				if (_taskDone)
					_waitUntilDoneEvent.Set();
				else
				{
					if (Mode != AIMode.Single) _aiStarted = true;
				}
			}
		}
		//调整量程数组
		readonly ushort[][] _rangesArray;

		/// <summary>
		/// Also serves as the lock object in ActivateWaitEvents.
		/// </summary>
		Queue<WaitEvent> EventQueue { get; }

		/// <summary>
		/// 通道集合属性
		/// </summary>
		public List<AIChannel> Channels { get; }
		/// <summary>
		/// AI工作模式属性
		/// </summary>
		public AIMode Mode { get; set; }
		/// <summary>
		/// 采样时钟速率属性
		/// </summary>
		public double SampleRate {
			get { return _adjustedSampleRate; }
			set {
				// The rate is snapped to the board clock divided by a whole number. For example,
				// with a 10 MHz clock and a request of 3000 Hz, 10e6/3000 = 3333.3 rounds to 3333,
				// so about 3000.3 Hz is stored and later used for timing.
				_adjustedSampleRate = _devHandle.BoardClkRate / Math.Round(_devHandle.BoardClkRate / value);
				//循环缓冲区大小设置为采样率的20倍
				if (!_bufferLenSetByUser)
					_bufLenInSamples = (int)(_adjustedSampleRate * 20);
			}
		}
		/// <summary>
		/// SamplesToAcquire：一个通道需要采集的样本数，支持“finite”模式
		/// </summary>
		public int SamplesToAcquire { get; set; }
		//缓冲区大小：单位为个数据,单次读取数据个数应该小于SamplesToAcquire/2
		//注意：该缓冲区是针对总数据量的
		public int BufLenInSamples {
			get { return _bufLenInSamples; }
			set {
				// No range check is made here. Start rejects lengths below half a second of
				// samples at the current rate.
				Interlocked.Exchange(ref _bufLenInSamples, value);
				_bufferLenSetByUser = true;
			}
		}
		/// <summary>
		/// AvailableSamples:可以获取的数据个数，单位：个
		/// </summary>
		public int AvailableSamples => _localBuffer.NumOfElement / Channels.Count;
		/// <summary>
		/// AI时钟源属性
		/// </summary>
		public AIClockSource ClockSource { get; set; }
		/// <summary>
		/// AI采集时钟边沿属性
		/// </summary>
		public AIClockEdge ClockEdge { get; set; }
		/// <summary>
		/// AI采集触发器属性
		/// </summary>
		public AITrigger Trigger { get; set; }

		/// <summary>
		/// 向硬件添加采集通道，可多次添加
		/// </summary>
		/// <param name="chnId">通道号，-1代表全部，Single-Ended模式下通道号（0~31），该模式下通道号为（0~编程所设置的最大通道号）</param>
		/// <param name="rangeLow">低量程（-0.2V~-10V）</param>
		/// <param name="rangeHigh">高量程(0.2V~10V)</param>
		/// <param name="terminalCfg">单端、差分</param>
		/// <exception cref="JYDriverException">JY_INITIALIZE_ADDCHANNEL_ERROR：添加通道参数错误</exception>
		public void AddChannel(int chnId, double rangeLow, double rangeHigh,
			AITerminal terminalCfg = AITerminal.NRSE)
		{
			// The channel list is frozen while the task runs, because the channel and range arrays
			// were handed to the driver at Start.
			if (_aiStarted) throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
			// A negative code means the bounds are reversed or lie outside ±10 V.
			if (GetVendorRange(rangeLow, rangeHigh) < 0) //量程检查
			{
				JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
			}
			//判断通道合法性;
			if (chnId == -1)
			{ //向所有通道添加相同量程
				// With -1 the list is replaced by every channel of the chosen terminal type, all
				// with the same range.
				Channels.Clear(); //把之前所添加的通道清除掉
				uint chnCount ;
				// Only Pseudodifferential uses the differential channel count. RSE, NRSE and any
				// other value use the single-ended count.
				switch (terminalCfg)
				{
					case AITerminal.NRSE:
						chnCount = _devHandle.SEChannelCount;
						break;
					case AITerminal.RSE:
						chnCount = _devHandle.SEChannelCount;
						break;
					case AITerminal.Pseudodifferential:
						chnCount = _devHandle.DiffChannelCount;
						break;
					default:
						chnCount = _devHandle.SEChannelCount;
						break;
				}
				for (var i = 0; i < chnCount; i++)
				{
					if (Channels.Count > 0)
					{
						if (Channels[0].Terminal != terminalCfg)
						{
							JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
							throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
						}
					}
					var tempChan = new AIChannel(i, rangeLow, rangeHigh, terminalCfg);
					Channels.Add(tempChan);
				}
			}
			else
			{

				// The upper bound depends on the terminal type: the differential count for
				// Pseudodifferential, the single-ended count otherwise.
				if ((terminalCfg != AITerminal.Pseudodifferential && chnId >= _devHandle.SEChannelCount) ||
					(terminalCfg == AITerminal.Pseudodifferential && chnId >= _devHandle.DiffChannelCount)||chnId<0)
					throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
				//将新的通道添加到通道列表中去
				if (Channels.Count > 0)
				{
					// All channels must share one terminal type, because AIConfig sets the
					// terminal bits from Channels[0] alone.
					if (Channels[0].Terminal != terminalCfg)
					{
						JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
						throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
					}
				}
				// The list is not checked for an existing entry with the same ID, so adding the
				// same ID twice gives two entries.
				var tmpChan = new AIChannel(chnId, rangeLow, rangeHigh, terminalCfg);
				Channels.Add(tmpChan);
			}
		}
		/// <summary>
		/// 向硬件添加采集通道，可多次添加
		/// </summary>
		/// <param name="chnsId">通道数组号</param>
		/// <param name="rangeLow">低量程（-0.2V~-10V）</param>
		/// <param name="rangeHigh">高量程(0.2V~10V)</param>
		/// <param name="terminalCfg">单端、差分</param>
		/// <exception cref="JYDriverException">JY_INITIALIZE_ADDCHANNEL_ERROR：添加通道参数错误</exception>
		public void AddChannel(int[] chnsId, double rangeLow, double rangeHigh,
			AITerminal terminalCfg = AITerminal.NRSE)
		{
			// Same rules as the single-ID overload, applied per element.
			if (_aiStarted) throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
			if (GetVendorRange(rangeLow, rangeHigh) < 0) //量程检查
			{
				JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
			}
			//判断通道合法性
			foreach (var i in chnsId)
			{
				// Validation happens inside the loop. If a later ID is invalid, the channels
				// before it have already been added when the exception is thrown.
				if ((terminalCfg != AITerminal.Pseudodifferential && i >= _devHandle.SEChannelCount) ||
					(terminalCfg == AITerminal.Pseudodifferential && i >= _devHandle.DiffChannelCount)||i<0)
					throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
				//将新的通道添加到通道列表中去
				if (Channels.Count > 0)
					if (Channels[0].Terminal != terminalCfg)
					{
						JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
						throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
					}
				var tempChan = new AIChannel(i, rangeLow, rangeHigh, terminalCfg);
				Channels.Add(tempChan);
			}
		}
		//向指定通道添加指定的相应量程
		/// <summary>
		/// 向指定硬件指定通道添加指定量程
		/// </summary>
		/// <param name="chnsId">通道数组</param>
		/// <param name="rangeLow">低量程数组（-0.2V~-10V）</param>
		/// <param name="rangeHigh">高量程数组(0.2V~10V)</param>
		/// <param name="terminalCfg">单端、差分配置</param>
		/// <exception cref="JYDriverException">JY_INITIALIZE_ADDCHANNEL_ERROR：添加通道参数错误</exception>
		public void AddChannel(int[] chnsId, double[] rangeLow, double[] rangeHigh,
			AITerminal terminalCfg = AITerminal.NRSE) //手动输入量程动态添加
		{
			// On an empty chnsId, Max and Min throw InvalidOperationException. IDs are checked
			// against the single-ended count whatever terminalCfg is.
			if (_aiStarted) throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
			if (chnsId.Max() >= _devHandle.SEChannelCount ||
				chnsId.Min() < 0)
			{
				JYLog.Print(JYLogLevel.ERROR, "Add Channels Error.");
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
			}
			// rangeLow and rangeHigh are indexed in step with chnsId, so they must be at least as
			// long.
			for (var i = 0; i < chnsId.Length; i++)
			{
				//将新的通道添加到通道列表中去
				if (Channels.Count > 0)
					if (Channels[0].Terminal != terminalCfg)
					{
						JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
						throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
					}
				var tempChan = new AIChannel(chnsId[i], rangeLow[i], rangeHigh[i], terminalCfg);
				Channels.Add(tempChan);
			}
		}

		/// <summary>
		/// 移除硬件采集通道
		/// </summary>
		/// <param name="chnId">通道号，-1代表全部，Single-ended模式下通道范围0~31，difference模式下0~15</param>
		/// <exception cref="JYDriverException">JY_INITIALIZE_ADDCHANNEL_ERROR：删掉的通道不存在</exception>
		public void RemoveChannel(int chnId) //手动输入量程动态添加
		{
			// RemoveChannel has the same before-Start rule as AddChannel.
			if (_aiStarted)
				throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
			if (chnId == -1) //先写成-1 清理所有通道
			{
				JYLog.Print(JYLogLevel.DEBUG, "Clear All AI Channels!");
				Channels.Clear();
				return;
			}
			// Only the first entry with this ID is removed.
			var idx = Channels.FindIndex(t => t.ChannelID == chnId);
			if (idx >= 0)
				Channels.RemoveAt(idx);
			else
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
		}


		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（double[,]多通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		/// <param name="samplesPerChannel">每个通道读取的采样点数据</param>
		/// <param name="timeout">方法超时时间（ms）</param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用</exception>
		public void ReadData(ref double[,] buf, int samplesPerChannel, int timeout)
		{
			// Reads raw values into a zeroed short[samples, channels] buffer, then scales them
			// with the current per-channel range codes.
			var ret = 0;
			_threadException.ReportThreadExceptions();
			// This checks the total element count only. ReadRawData then checks the shape of the
			// temporary array it builds.
			if (buf.Length < samplesPerChannel * Channels.Count)
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
			var tmpbuf = new short[samplesPerChannel, Channels.Count];
			ReadRawData(ref tmpbuf, samplesPerChannel, timeout);
			// If the task ended with fewer samples than requested, the unfilled rows of tmpbuf are
			// still zero and come out as 0.0 V in buf.
			if ((ret = ScaleRawData(tmpbuf, buf, samplesPerChannel, GetRangeArray())) < 0)
				throw new JYDriverException(ret);
			tmpbuf = null;
			GC.Collect();
		}

		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（double[,]多通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		public void ReadData(ref double[,] buf, int timeout = -1)
		{
			_threadException.ReportThreadExceptions();
			// The row count of buf sets the samples per channel. Finite mode caps it at
			// SamplesToAcquire, and Single and Record modes throw ErrorParam.
			if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.GetLength(0) <= SamplesToAcquire))
				ReadData(ref buf, buf.GetLength(0), timeout);
			else
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
		}
		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（double[]单通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		/// <param name="samplesPerChannel">每个通道读取的采样点数据</param>
		/// <param name="timeout">方法超时时间（ms）</param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用</exception>
		public void ReadData(ref double[] buf, int samplesPerChannel, int timeout)
		{
			// Same as the 2-D version, but the scaled result is written interleaved:
			// buf[i*Channels.Count + c] holds sample i of channel c.
			var ret = 0;
			_threadException.ReportThreadExceptions();
			if (buf.Length < samplesPerChannel * Channels.Count)
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
			var tmpbuf = new short[samplesPerChannel, Channels.Count];
			ReadRawData(ref tmpbuf, samplesPerChannel, timeout);
			if ((ret = ScaleRawData(tmpbuf, buf, samplesPerChannel, GetRangeArray())) < 0)
				throw new JYDriverException(ret);
			tmpbuf = null;
			GC.Collect();
		}

		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（double[]单通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		public void ReadData(ref double[] buf, int timeout = -1)
		{
			_threadException.ReportThreadExceptions();
			// Integer division sets the sample count. For example, a 10-element buf with 3
			// channels reads 3 samples per channel, and the last element is left untouched.
			if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.Length <= SamplesToAcquire * Channels.Count))
				ReadData(ref buf, buf.Length / Channels.Count, timeout);
			else
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
		}
		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（short[,]多通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		/// <param name="samplesPerChannel">每个通道读取的采样点数</param>
		/// <param name="timeout">方法超时时间（ms）</param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用</exception>
		public void ReadRawData(ref short[,] buf, int samplesPerChannel, int timeout)
		{
			// Every raw read overload ends here. It validates, waits for data, then dequeues from
			// the circular buffer.
			_threadException.ReportThreadExceptions();
			if (Mode != AIMode.Continuous && Mode != AIMode.Finite)
			{
				JYLog.Print(JYLogLevel.ERROR, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData");
				throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
			}

			//检查数组长度
			if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
			{
				JYLog.Print("User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}", buf.GetLength(0),
					buf.GetLength(1));
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
			}


			//对是否已经调用了Start进行判断，如果没有调用Start，根据已采集数据情况判断是否可以获取足够的数据
			if (Mode == AIMode.Finite && !_aiStarted && samplesPerChannel > AvailableSamples)
				Start();
			// A Continuous task must be started explicitly before reading.
			if (Mode == AIMode.Continuous && !_aiStarted)
			{
				JYLog.Print(JYLogLevel.ERROR, "连续模式不允许未调用Start而读取数据");
				throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);
			}

			//Single 模式要使用ReadSinglePoint
			if (Mode == AIMode.Single)
				throw new JYDriverException(JYDriverExceptionPublic.CannotCall);

			// Once the task has finished, asking for more samples than remain throws instead of
			// waiting.
			if (_taskDone && samplesPerChannel > AvailableSamples)
				throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder);

			//检查读取点数
			if (samplesPerChannel <= 0)
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
			// 检查用户缓冲区是否足够
			if (buf.GetLength(1) < Channels.Count || buf.GetLength(0) < samplesPerChannel)
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);

			var flagTimeOut = false;
			//实际需要采集到的数据个数
			var actualSamples = samplesPerChannel;
			// _waitLock serialises readers, including GetRecordPreviewData, so concurrent callers
			// never interleave dequeues.
			lock (_waitLock)
			{
				// The acquisition thread re-evaluates this condition in ActivateWaitEvents after
				// each fetch and when the task ends.
				var getProcessed = new WaitEvent(() => TaskDone || AvailableSamples >= samplesPerChannel);
				_threadException.ReportThreadExceptions();
				var res = getProcessed.EnqueueWait(EventQueue, timeout);
				if (!res)
				{
					flagTimeOut = true;
				}
				//假如是因为任务完成了结束，需要处理残余数据
				var availableSample = AvailableSamples;
				// A wake caused by task completion can leave fewer samples than requested. Only
				// that remainder is dequeued, and later rows of buf keep their old contents.
				if (!flagTimeOut && availableSample < samplesPerChannel)
				{
					//任务结束后，返回最后一些数据
					actualSamples = AvailableSamples; //剩余的数据可能不足samplesPerChannel个
				}
				else if(flagTimeOut)
				{
					JYLog.Print(JYLogLevel.ERROR, "读取超时，需要返回确定性结果！");
					throw new JYDriverException(JYDriverExceptionPublic.TimeOut);
				}
				//从循环缓冲区取出数据放到用户缓冲区
				_localBuffer.Dequeue(ref buf, actualSamples * Channels.Count);
			}
			// The data is delivered first and then overflow is reported. The flag is only cleared
			// by Start, so every later read of this run also throws after dequeuing.
			if (_isOverflow)
			{
				JYLog.Print(JYLogLevel.ERROR, "缓冲区溢出，请提高读取速度");
				throw new JYDriverException(JYDriverExceptionPublic.BufferOverflow);
			}
			
		}
		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（short[,]多通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		/// <param name="timeout"></param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用。</exception>
		public void ReadRawData(ref short[,] buf, int timeout = -1)
		{
			_threadException.ReportThreadExceptions();
			// The row count of buf sets the samples per channel, with the same mode limits as the
			// double overloads.
			if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.GetLength(0) <= SamplesToAcquire))
				ReadRawData(ref buf, buf.GetLength(0), timeout);
			else
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
		}
		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（short[]单通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区，buf[0]-buf[buf.Length-1]为通道1数据,buf[buf.Length~2buf.Length-1]为通道2数据</param>
		/// <param name="samplesPerChannel">每个通道读取的采样点数</param>
		/// <param name="timeout">方法超时时间（ms）单位：ms</param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用</exception>
		public void ReadRawData(ref short[] buf, int samplesPerChannel, int timeout)
		{
			_threadException.ReportThreadExceptions();
			// A temporary 2-D buffer is read and block-copied. Row-major order makes buf
			// interleaved: buf[i*Channels.Count + c] is sample i of channel c.
			var tmpbuf = new short[samplesPerChannel, Channels.Count];
			ReadRawData(ref tmpbuf, samplesPerChannel, timeout);
			// Buffer.BlockCopy throws ArgumentException if buf is shorter than samplesPerChannel
			// times Channels.Count.
			Buffer.BlockCopy(tmpbuf, 0, buf, 0, samplesPerChannel * Channels.Count * sizeof(short));
			tmpbuf = null;
			GC.Collect();
		}
		/// <summary>
		/// 从UM驱动读取规定数目采样点内的数据（short[]单通道数据），该方法会一直堵塞当前线程（除非超时）直至数据采集完毕
		/// </summary>
		/// <param name="buf">存储已读取电压数据的缓冲区</param>
		/// <param name="timeout"></param>
		/// <exception cref="JYDriverException">读取点数超过SamplesToAcquire；在Finite模式下，不得使用时间缓冲区长度为负数的调用。</exception>
		public void ReadRawData(ref short[] buf, int timeout = -1)
		{
			_threadException.ReportThreadExceptions();
			// With Length/Channels.Count samples per channel, any trailing elements that don't
			// fill a whole row are left untouched.
			if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.Length <= SamplesToAcquire * Channels.Count))
				ReadRawData(ref buf, buf.Length / Channels.Count, timeout);
			else
				throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
		}

		
		/// <summary>
		/// 得到记录预览点数据（double[,]多通道数据）
		/// </summary>
		/// <param name="buf">读取存储缓冲区,二位数组</param>
		/// <param name="timeout">超时时间，单位：ms</param>
		public void GetRecordPreviewData(ref double[,] buf, int timeout = -1)
		{
			// For a 2-D array, Length counts all elements, so this gives the row count when buf
			// has one column per channel.
			GetRecordPreviewData(ref buf, buf.Length / Channels.Count, timeout);
		}
		/// <summary>
		/// 得到记录预览点数据（double[]单通道数据）
		/// </summary>
		/// <param name="buf">读取存储缓冲区，一维数组</param>
		/// <param name="timeout">超时时间，单位：ms</param>
		public void GetRecordPreviewData(ref double[] buf, int timeout = -1)
		{
			GetRecordPreviewData(ref buf, buf.Length / Channels.Count, timeout);
		}
		/// <summary>
		/// 得到记录预览点数据（double[]多通道数据）
		/// </summary>
		/// <param name="buf">读取存储缓冲区，一维数组</param>
		/// <param name="samplesPerChannel">每个通道读取的点数</param>
		/// <param name="timeout">超时时间，单位：ms</param>
		public void GetRecordPreviewData(ref double[] buf, int samplesPerChannel, int timeout)
		{
			// buf is copied into the temporary first. Values the preview does not overwrite
			// therefore come back unchanged, interleaved by channel.
			if (buf.Length < samplesPerChannel * Channels.Count)
			{
				JYLog.Print("GetRecordPreviewData:参数buf长度不足");
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
			}

			var tempBuffer = new double[samplesPerChannel, Channels.Count];
			Buffer.BlockCopy(buf, 0, tempBuffer, 0, samplesPerChannel * Channels.Count * sizeof(double));

			GetRecordPreviewData(ref tempBuffer, samplesPerChannel, timeout);
			Buffer.BlockCopy(tempBuffer, 0, buf, 0, samplesPerChannel * Channels.Count * sizeof(double));
		}
		/// <summary>
		/// 读取单点数据
		/// </summary>
		/// <param name="buffer">读取单点数据数组的引用，读取后的数据自动存储到该引用中去,一维数组</param>
		/// <exception cref="JYDriverException">缓冲区大小与通道数不一致；不得使用时间缓冲区长度为负数的调用</exception>
		public void ReadSinglePoint(ref double[] buffer)
		{
			//防止多线程，加锁
			lock (this)
			{
				// buffer must have exactly one element per channel. lock(this) is the same lock
				// Stop takes.
				if (buffer.Length != Channels.Count)
				{
					JYLog.Print(JYLogLevel.ERROR, "ReadSinglePoint:读取数据数组元素个数与同道数不匹配");
					throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
				}

				//开启AI
				if (Mode == AIMode.Single)
				{
					// In Single mode Start only runs AIConfig and reserves the board; no thread or
					// asynchronous buffer is created.
					Start();

					var ret = 0;
					//采集开始
					if ((ret = USB61902Import.UD_AI_ReadMultiChannels(_devHandle.CardID, (ushort) Channels.Count,
							GetChannelArray(), GetRangeArray(), _channelValuesArray[Channels.Count - 1])) < 0)
					{
						JYLog.Print(JYLogLevel.ERROR, "UD_AI_ReadMultiChannels Error:{0}", ret);
						Stop();
						throw new JYDriverException(ret);
					}
					for (var i = 0; i < Channels.Count; i++)
					{
						// Each raw value is converted by the driver's UD_AI_VoltScale with that
						// channel's range code, not by ScaleRawData.
						if ((ret = USB61902Import.UD_AI_VoltScale(_devHandle.CardID, GetRangeArray()[i],
								_channelValuesArray[Channels.Count - 1][i], out buffer[i])) < 0)
						{
							JYLog.Print(JYLogLevel.ERROR, "Voltage Scale Error: {0}", ret);
							// Stop runs before each throw so the board reservation is released.
							Stop();
							throw new JYDriverException(ret);
						}
					}
				}
				else
				{
					throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
				}

				//采集结束
				Stop();
			}
		}
		/// <summary>
		/// 读取单点数据
		/// </summary>
		/// <param name="readValue">读取单点数据引用(double)，注意该方法仅支持单通道，多通道请使用重载版本</param>
		/// <exception cref="JYDriverException">该方法仅支持单通道采集模式</exception>
		public void ReadSinglePoint(ref double readValue)
		{
			//防止多线程，加锁
			lock (this)
			{
				// The scalar form requires Single mode and exactly one channel. The nested call
				// takes the same lock again, which Monitor allows on the same thread.
				if (Mode == AIMode.Single && Channels.Count == 1)
				{
					var tempValue = new double[1];
					ReadSinglePoint(ref tempValue);
					readValue = tempValue[0];
				}
				else
				{
					throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
				}
			}
		}
		/// <summary>
		/// 获取record的状态
		/// </summary>
		/// <param name="recordedLength">已记录的record长度，单位：S</param>
		/// <param name="recordDone">记录是否完成，true：已完成，false：未完成</param>
		public void GetRecordStatus(out double recordedLength, out bool recordDone)
		{
			// The write thread updates these fields without locking; any pending thread exception
			// is raised after they are copied out.
			if(Mode!=AIMode.Record)
				throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
			recordedLength = _recordedLength;
			recordDone = _recordDone;
			_threadException.ReportThreadExceptions();
		}
		/// <summary>
		/// Task强制等待完成方法，注意：如果是连续模式，该方法会一直堵塞直至调用Stop方法
		/// </summary>
		/// <param name="timeout">等待任务完成的超时值（ms）</param>
		/// <returns>true：任务完成；false：超时返回</returns>
		public bool WaitUntilDone(int timeout = -1)
		{
			_threadException.ReportThreadExceptions();
			// When the task is already done, this returns true at once. Otherwise it waits for the
			// TaskDone setter to set the event.
			if (!_taskDone)
			{
				var rt = _waitUntilDoneEvent.Wait(timeout);
				_threadException.ReportThreadExceptions();
				return rt;
			}
			return true;
		}
		/// <summary>
		/// 强制启动Task
		/// </summary>
		public void Start()
		{
			// A second Start on a running task is ignored.
			if (_aiStarted)
			{
				JYLog.Print(JYLogLevel.DEBUG, "AI已经启动，忽略Start");
				return; //如果已经启动则直接返回
			}
			// AIReserved is set on the device handle by a running task and cleared by Stop. Start
			// refuses while it is set.
			if (_devHandle.AIReserved)
			{
				JYLog.Print(JYLogLevel.ERROR, "AI已被占用！");
				throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
			}

			_isOverflow = false;
			// At least one and at most 256 channels are accepted.
			if (Channels.Count < 1 || Channels.Count > 256)
			{
				JYLog.Print(JYLogLevel.ERROR, "错误:未添加通道或添加的通道数超过了256");
				throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, @"Please check or add channel firstly！");
			}

			//采集到的样点数，Fetch的次数,Fetch的样点数
			_samplesFetchedPerChannel = 0;
			//记录是否完成属性,开始记录前设置为false
			_recordDone = false;
			//Record 计数器,fetch计数器
			_recordCnt = 0;
			_fetchCnt = 0;
			//Retrigger模式下已采集样本数
			_finiteRetriggerFetchSamples = 0;
			//采集线程异常队列
			_threadException.ClearThreadExceptions();
			//配置AI参数
			var ret = JYErrorCode.NoError;
			// AIConfig sets timing, trigger and terminal first. Its ErrorParam results and driver
			// errors both come back as negative codes.
			if ((ret = AIConfig()) < 0)
			{
				throw new JYDriverException(ret);
			}
				

			//AD开始采集
			if (Mode == AIMode.Single)
			{
				// Single mode needs no buffer or thread. Each ReadSinglePoint starts, reads and
				// stops.
				_aiStarted = true;
				_devHandle.AIReserved = true;
			}
			else
			{
				//buffer小于0.5S报警
				if (_bufLenInSamples < (int)(SampleRate * 0.5) && _bufferLenSetByUser)
				{
					JYLog.Print(JYLogLevel.ERROR, "缓冲区设置太小！");
					throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
				}
				//缓冲区默认设置20S数据，20S时间大约占用512M内存
				if (!_bufferLenSetByUser)
					_bufLenInSamples = (int)(SampleRate * 20);
				// ConfigContAcq picks the driver buffer size and double-buffer mode and allocates
				// the unmanaged buffer that the driver fills.
				if ((ret = ConfigContAcq()) == JYErrorCode.NoError)
				{
					//解决buffer尺寸不精确的问题
					_localBuffer = new CircularBuffer<short>(_bufLenInSamples * Channels.Count);

					if (Mode == AIMode.Record)
					{
						//计算记录数据块的大小，该大小由采样率决定，记录数据块=采样频率/20，该值待优化
						//由于采样率是我们自己计算，所以这个值是一个非整数，针对次数进行调整为偶数
						_recordBlockSize = (int)GetNearest2N((uint)(_adjustedSampleRate / 20) * (uint)Channels.Count);
						// The preview buffer holds at least one record block, or one second of all
						// channels if that is larger.
						_localPreviewBuffer = new CircularBuffer<short>(Math.Max(_recordBlockSize,
							(int)_adjustedSampleRate * Channels.Count));
						CreateRecordFile();
						//实例化互斥对象
						_previewBufferLock = new Mutex();
						//写文件线程
						_thdWriteDataFile = new Thread(ThdWriteDataFile);

						// The conversion buffer has twice the preview capacity in rows and one
						// column per channel, so any preview dequeue fits.
						_previewDataConvertBuffer = new short[_localPreviewBuffer.BufferSize * 2, Channels.Count];
					}


					var tmpAsyncCheck = 0;
					byte stopped;
					uint transferCount;
					// A failed check is only logged. If the previous asynchronous acquisition is
					// still running, it is cleared before the new one starts.
					if ((tmpAsyncCheck = USB61902Import.UD_AI_AsyncCheck(_devHandle.CardID, out stopped, out transferCount)) != 0)
					{
						JYLog.Print(JYLogLevel.WARN, "UD_AI_AsyncCheck Failed! Error Code:{0}", tmpAsyncCheck);
					}

					//上次的异步采集尚未停止时，需要调用清除动作
					if (stopped != 1)
					{
					    uint clearCount;
					    if ((tmpAsyncCheck = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID,
					            out clearCount)) < 0)
					    {
					        JYLog.Print(JYLogLevel.WARN, "UD_AI_AsyncClear Failed! Error Code:{0}", tmpAsyncCheck);
					    }
					}
					//采集线程
					_thdAcquireData = new Thread(ThdAcquireData);
					// 标志AI正在采集
					_devHandle.AIReserved = true;
					    //重触发模式下，读取长度按触发次数均分
					    var readCount = _AIDoubleBuffSize * (uint) Channels.Count;
					    if (_enableRetrigger && Trigger.ReTriggerCount > 0)
					        readCount /= (uint) Trigger.ReTriggerCount;
					    //begin acquire
					    if ((ret = USB61902Import.UD_AI_ContReadMultiChannels(_devHandle.CardID,
					        (ushort) Channels.Count, GetChannelArray(), GetRangeArray(), _AIReadbuffer_alignment,
					        readCount, 0, (ushort) AdvanceOption.Int)) == 0)
					    {
					        JYLog.Print(JYLogLevel.DEBUG, "AI Started OK!");
					        // TaskDone must be false before the threads start, or their loops
					        // would exit at once.
					        TaskDone = false;
					        _aiStarted = true;
					        // The polling thread runs at the highest priority so it keeps pace
					        // with the driver's half-buffer turnover.
					        _thdAcquireData.Priority = ThreadPriority.Highest;
					        _thdAcquireData.Start();
					        if (Mode == AIMode.Record) _thdWriteDataFile.Start();
					    }
					    else
					    {
					        // On a driver failure the reservation is released and the error code
					        // is thrown.
					        JYLog.Print(JYLogLevel.ERROR, "WD_AI_ContReadMultiChannels Failed! Error Code={0}", ret);
					        _devHandle.AIReserved = false;
					        throw new JYDriverException(ret);
					    }
				}
				else
					throw new JYDriverException(ret);
			}
		}
		/// <summary>
		/// 强制停止Task
		/// </summary>
		public void Stop()
		{
			// Under the lock, only one caller sees _aiStarted true and goes on. A CardID of 65535
			// is also treated as already stopped.
			lock (this)
			{
				if ((!_aiStarted)||_devHandle.CardID==65535)
				{
					JYLog.Print(JYLogLevel.DEBUG, "Stopped! Return...");
					return;
				}
				_aiStarted = false;
			}
			if (_devHandle != null)
			{
				//释放板卡
				_devHandle.AIReserved = false;
			}
			else
			{
				return;
			}
			//该变量会被线程检测到
			TaskDone = true;
			// Single mode has no threads or asynchronous acquisition to end.
			if (Mode == AIMode.Single)
			{
				return;
			}
			//采集线程，背景线程，该线程会立即停止；采集线程自己调用Stop时不等待自己
			if (_thdAcquireData != Thread.CurrentThread && _thdAcquireData.IsAlive && !_thdAcquireData.Join(200))
			{
				_thdAcquireData.Abort();
				JYLog.Print("Acquire Thread Exit Abnormally...");
			}
			JYLog.Print(JYLogLevel.DEBUG, "Acquire Thread Exit OK...");

			//写文件线程，需要等待，或者强制关闭
			if (Mode == AIMode.Record)
			{
				// The write thread may still be draining the circular buffer to the file, so it
				// gets up to 30 seconds.
				if (_thdWriteDataFile.IsAlive && !_thdWriteDataFile.Join(30000))
				{
					_thdWriteDataFile.Abort();
					JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit Abnormally...");
				}
				JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit OK...");
			}
			JYLog.Print("Acquire Thread Exit OK...");
			if (_devHandle == null)
				return;
			// 调用中断采集停止函数来暂停AI采集

			uint transferCount;
			// The driver acquisition is cleared only after both threads are done. A failure here
			// throws with _aiStarted already false.
			var ret = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out transferCount);
			if (ret < 0)
			{
				JYLog.Print(JYLogLevel.ERROR, "UD_AI_AsyncClear Failed! Error Code:{0}", ret);
				throw new JYDriverException(ret);
			}
			JYLog.Print(JYLogLevel.DEBUG, "UD_AI_AsyncClear OK...");

			//释放AI缓冲区
			Marshal.FreeHGlobal(_AIReadbuffer);
			_AIReadbuffer = IntPtr.Zero;
			//最后检查线程异常
			_threadException.ReportThreadExceptions();
		}
		/// <summary>
		/// 析构函数
		/// </summary>
		~JYUSB61901AITask()
		{
			// If the task is still running when collected, the finalizer stops it so the board
			// reservation and driver acquisition are released.
			if (_aiStarted)
				Stop();
		}


		/// <summary>
		/// AI采集线程函数，连续取数据至环形缓冲区，并通过_taskDone变量判断是否结束采样任务结束后，尝试获取剩余数据后退出。
		/// </summary>
		void ThdAcquireData()
		{
			JYLog.Print("AI Task Started...");
			// In double-buffer mode each fetch returns half the driver buffer, otherwise the whole
			// buffer. For example, Continuous at 1000 Hz with 2 channels gives 200 samples, so 200
			// values per half if the block size divides 200.
			var outputBuf = new short[
				_enableAIDbfMode ? _AIDoubleBuffSize * Channels.Count / 2 : _AIDoubleBuffSize * Channels.Count
			];

			var stopped = false;
			// Wraps Stop so that an exception raised on this thread is stored for the caller
			// instead of ending the thread.
			var stopTask = new Action(() =>
			{
				try
				{
					Stop();
				}
				catch (Exception ex)
				{
					_threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
				}
			});
			while (!TaskDone)
			{
				int ret = 0;
				//采用轮询方式等待半缓冲区数据读取完成
				if ((ret = FetchBuffer(ref outputBuf, ref stopped)) > 0) //从驱动取数据 当缓冲区刷新一半则返回
				{
					try
					{
						//如果是推迟触发模式
						if (_enableRetrigger)
						{
							// Takes SamplesToAcquire times channels values from the last
							// block-sized span, dropping the padding added by rounding to the
							// block size. When the fetch counter is still 0, a negative Skip count
							// skips nothing.
							var blockSize = (int)GetNearestOfMBlocksize((uint)SamplesToAcquire,
								_devHandle.AIDBFBlockSize);
							EnQueueElems(outputBuf.Skip(_finiteRetriggerFetchSamples - blockSize * Channels.Count)
								.Take(SamplesToAcquire * Channels.Count).ToArray());
						}
						else
						{
							//把数据放到缓冲区
							_samplesFetchedPerChannel += ret / Channels.Count;
							EnQueueElems(outputBuf);

						}
						
					}
					catch (Exception ex)
					{
						JYLog.Print(JYLogLevel.ERROR, "ThdAcquireData 发生未知错误");
						_threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
						// Stop runs inline, so the board is free once TaskDone is set.
						stopTask();
						TaskDone = true;
					}
					
					//当提取样本数超过有限模式下的需要得到的样本数目则结束，退出线程
					if (Mode == AIMode.Finite)
					{
						// A retrigger task ends when the driver reports it has stopped. Otherwise
						// the task ends once enough samples have been fetched.
						if (_enableRetrigger)
						{

							if (stopped)
							{
							    JYLog.Print(JYLogLevel.DEBUG,"Finite Task Done!_enableRetrigger = {0},stopped = {1}",_enableRetrigger,stopped);
							    stopTask();
							    TaskDone = true;
							}
						}
						else
						{
							if (_samplesFetchedPerChannel >= SamplesToAcquire)
							{
								JYLog.Print(JYLogLevel.DEBUG,"Finite Task Done!");
							    stopTask();
							    TaskDone = true;
							}
						}
					}


					//激活所有等待的事件
					ActivateWaitEvents();
				}
				// A finite retrigger that stops with nothing left to fetch ends here.
				else if (stopped && _enableRetrigger && Mode == AIMode.Finite)
				{
					stopTask();
					TaskDone = true;
				}
				// The 1 ms sleep keeps the polling loop from spinning while waiting for the next
				// half-buffer.
				Thread.Sleep(1);
			}
			//任务结束后，激活所有任务
			ActivateWaitEvents();
			JYLog.Print(JYLogLevel.DEBUG, "Fetch data Thread Exit!");
		}

		/// <summary>
		/// 记录文件线程函数，连续写文件，直到外部_taskDone变量设置为结束或者记录时间达到了record文件记录时间后退出
		/// </summary>
		void ThdWriteDataFile()
		{
			//一个采集周期的样本数*2（每个采样点在文件中需要2字节：short）
			var writeBuffer = new byte[_recordBlockSize * 2];
			// Each buffer holds one record block in values; writeBuffer holds the same block as
			// bytes.
			var readBuffer = new short[_recordBlockSize];
			var dataBuffer = new short[_recordBlockSize];
			//读取的数据个数
			long readRealSamples = 0;

			while (!TaskDone)
			{
				// Each wait lasts at most 100 ms, so TaskDone is rechecked even without a wake.
				var readReady = new WaitEvent(() => TaskDone || _localBuffer.NumOfElement >= _recordBlockSize);
				try
				{
					if (readReady.EnqueueWait(EventQueue, 100))
					{
						// A wake may come from TaskDone rather than from data, so the block count
						// is checked again.
						if (TaskDone || _localBuffer.NumOfElement < _recordBlockSize) continue;

						// _recordCnt counts values written, across all channels.
						_recordCnt += _recordBlockSize;
						//冲循环缓冲区取出数据放到写文件函数
						_localBuffer.Dequeue(ref readBuffer, _recordBlockSize);

						// 把buffer里的数据拷贝到写文件的缓冲区里
						Buffer.BlockCopy(readBuffer, 0, writeBuffer, 0, _recordBlockSize * 2);
						// 写文件
						WriteDataToFile(writeBuffer, 0, _recordBlockSize * 2);
						//记录中已记录时间，注意此处是通道数据
						readRealSamples += _recordBlockSize;
						// Seconds per channel. For example, 128-value blocks with 2 channels at
						// 1000 Hz add 64 samples, or 0.064 s, per block.
						_recordedLength = (double)readRealSamples / Channels.Count / _adjustedSampleRate;
						//写预览缓冲区
						if (_previewBufferLock.WaitOne(1))
						{
							//丢弃一部分数据
							if (_localPreviewBuffer.CurrentCapacity < _recordBlockSize)
							{
								// When the preview buffer lacks room for a block, the oldest
								// values are dropped in whole channel rows. For example, block
								// 128, free 30, 2 channels: (98/2+1)*2 = 100 dropped. If that
								// count would not fit dataBuffer, the rows are dropped in two
								// steps to the same total.
								if ((((_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count) + 1) *
									Channels.Count < dataBuffer.Length)
								{
									_localPreviewBuffer.Dequeue(ref dataBuffer,
										(((_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count) +
										 1) * Channels.Count);
								}
								else
								{
									_localPreviewBuffer.Dequeue(ref dataBuffer,
										(_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count *
										Channels.Count);
									var tmpArr = new short[Channels.Count];
									_localPreviewBuffer.Dequeue(ref tmpArr, Channels.Count);
								}
							}
							//记录为空模式
							_localPreviewBuffer.Enqueue(readBuffer, _recordBlockSize);
							// The preview lock is only tried for 1 ms, so a block is skipped for
							// preview, but still written to file, while a reader holds it.
							_previewBufferLock.ReleaseMutex();
							//通知外部线程已经得到了Record数据
							ActivateWaitEvents();
						}
						//当实际记录的时长大于等于记录设定的时长后，退出循环
						if (Record.Mode == RecordMode.Finite)
						{
							// Setting TaskDone also ends the acquisition thread's loop.
							if (_recordedLength >= Record.Length)
							{
								JYLog.Print("Record 完成数据采集");
								TaskDone = true;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// An exception is stored and the loop continues with the next block.
					_threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
				}
			}

			// Stop runs through BeginInvoke on another thread because it joins this write thread,
			// which then finishes draining.
			if(Record.Mode== RecordMode.Finite)
				new Action(Stop).BeginInvoke(null, null);
			//确保Record能满足记录时间
			try
			{
				// A Finite record drains only while it is short of Record.Length and data remains,
				// so it can stop on an empty buffer.
				if (Record.Mode == RecordMode.Finite && _recordedLength < Record.Length && _localBuffer.NumOfElement > 0)
				{
					while (_recordedLength < Record.Length && _localBuffer.NumOfElement > 0)
					{
						// After the loop, any remaining data is drained, limited to what is still
						// needed to reach Record.Length, rounded up to a whole value so each pass
						// takes at least one. For example, with 0.5 s missing at 1000 Hz and 2
						// channels, up to 1000 values are taken, capped at one block.
						var thisTimeDequeueSamples = (_localBuffer.NumOfElement >
													  (int)Math.Ceiling((Record.Length - _recordedLength) * _adjustedSampleRate *
															Channels.Count))
							? (int)Math.Ceiling((Record.Length - _recordedLength) * _adjustedSampleRate * Channels.Count)
							: _localBuffer.NumOfElement;
						thisTimeDequeueSamples = Math.Min(thisTimeDequeueSamples, readBuffer.Length);
						_localBuffer.Dequeue(ref readBuffer, thisTimeDequeueSamples);
						Buffer.BlockCopy(readBuffer, 0, writeBuffer, 0, thisTimeDequeueSamples * 2);
						// 写文件
						WriteDataToFile(writeBuffer, 0, thisTimeDequeueSamples * 2);
						//记录中已记录时间，注意此处是通道数据
						readRealSamples += thisTimeDequeueSamples;
						_recordedLength = (double)readRealSamples / Channels.Count / _adjustedSampleRate;
					}
				}
					//推迟停止
					//在此期间循环缓冲器还存有数据的话应该继续读取
				else if(Record.Mode==RecordMode.Infinite)
				{
					// An Infinite record writes everything left in the buffer, in chunks of at
					// most one block.
					while (_localBuffer.NumOfElement > 0)
					{
						var remainElems = Math.Min(_localBuffer.NumOfElement, _recordBlockSize);
						_localBuffer.Dequeue(ref readBuffer, remainElems);
						Buffer.BlockCopy(readBuffer, 0, writeBuffer, 0, remainElems * 2);
						// 写文件
						WriteDataToFile(writeBuffer, 0, remainElems * 2);
						//记录中已记录时间，注意此处是通道数据
						readRealSamples += remainElems;
						_recordedLength = (double)readRealSamples / Channels.Count / _adjustedSampleRate;
					}
				}
				// _recordDone is set only in Record mode, after draining. GetRecordStatus reports
				// it, and it blocks further preview reads.
				if(Mode==AIMode.Record)
					_recordDone = true;
			}
			catch (Exception e)
			{
				_threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
			}

			try
			{
				// The file is closed after draining; a close failure is only logged.
				CloseRecordFile();
			}
			catch (Exception e)
			{
				JYLog.Print(e.Message);
			}
		}
		/// <summary>
		/// 将射取到的数据放到缓冲区中去，当缓冲区满了则设置溢出标记
		/// </summary>
		/// <param name="buffer">待存数据缓冲区</param>
		void EnQueueElems(short[] buffer)
		{
			// A chunk that would exceed capacity is dropped whole and overflow is flagged. For
			// example, capacity 80,000, holding 79,900, a 200-value chunk is discarded.
			if (_localBuffer.NumOfElement + buffer.Length > _bufLenInSamples * Channels.Count)
			{
				_isOverflow = true;
				return;
			}
			_localBuffer.Enqueue(buffer);
		}
		/// <summary>
		/// 得到Record预览数据点
		/// </summary>
		/// <param name="buf">写二维数组</param>
		/// <param name="samplesPerChannel">每个通道的采样点数</param>
		/// <param name="timeout">超时时间</param>
		/// <exception cref="JYDriverException"><see cref="AIMode"/>为Record模式才能调用，写入缓冲区小于samplesPerChannel*Channels.Count</exception>
		public void GetRecordPreviewData(ref double[,] buf, int samplesPerChannel, int timeout)
		{
			// Scales the newest preview values into buf, one column per channel, returning at most
			// what is buffered.
			_threadException.ReportThreadExceptions();
			if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
			{
				JYLog.Print("GetRecordPreviewData:参数buf的大小不合理");
				throw new JYDriverException(JYDriverExceptionPublic.UserBufferError);
			}
			// Takes the same lock as ReadRawData, so readers are serialised.
			lock (_waitLock)
			{
				int ret = JYErrorCode.NoError;
				if (Mode != AIMode.Record)
				{
					JYLog.Print("Not Record Mode cannot call this Method...");
					throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
				}
				// Preview is refused once the record or the task has finished.
				if (_recordDone || _taskDone)
				{
					JYLog.Print("Record is Done...");
					throw new JYDriverException(JYDriverExceptionPublic.CannotCall);
				}

				//检查数组长度
				if (samplesPerChannel <= 0) throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
				if (buf.GetLength(0) < samplesPerChannel ||
					buf.GetLength(1) < Channels.Count)
				{
					JYLog.Print(JYLogLevel.ERROR, "User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}",
						buf.GetLength(0), buf.GetLength(1));
					throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "User Buffer Error!Buf Row={0}, Buf Col={1}",
						buf.GetLength(0), buf.GetLength(1));
				}

				//检查数据缓冲区是否有足够数据
				var waitAvailable = new WaitEvent(() =>
					TaskDone || _localPreviewBuffer.NumOfElement / Channels.Count >= samplesPerChannel);
				// A timeout is only logged. The method then returns whatever is buffered, or
				// returns with buf untouched if nothing is.
				if (!waitAvailable.EnqueueWait(EventQueue, timeout))
				{
					JYLog.Print(JYLogLevel.DEBUG, "Timeout...");
				}

				JYLog.Print(JYLogLevel.DEBUG, "_localPreviewBuffer.NumOfElement={0}...", _localPreviewBuffer.NumOfElement);
				if (_localPreviewBuffer.NumOfElement <= 0)
				{
					JYLog.Print(JYLogLevel.DEBUG, "No samples...");
					return;
				}
				// For example, 500 samples requested with 300 values buffered across 2 channels
				// returns 150 rows.
				var retrievedNumEachChannel = Math.Min(samplesPerChannel,
					_localPreviewBuffer.NumOfElement / Channels.Count);

				// The mutex guards only the dequeue against the write thread's enqueue; scaling
				// happens after release.
				if (_previewBufferLock.WaitOne(-1))
				{
					//从循环缓冲区取出数据放到临时数据缓冲区
					_localPreviewBuffer.Dequeue(ref _previewDataConvertBuffer,
						retrievedNumEachChannel * Channels.Count);
					_previewBufferLock.ReleaseMutex();

					var rangeArray = GetRangeArray();
					//数值转换
					if ((ret = ScaleRawData(_previewDataConvertBuffer, buf, retrievedNumEachChannel, rangeArray)) < 0)
					{
						JYLog.Print(JYLogLevel.ERROR, "ScaleRawData Failed,Error Code = {0}", ret);
						throw new JYDriverException(ret);
					}
					JYLog.Print(JYLogLevel.DEBUG, "Get Record {0}", retrievedNumEachChannel);
				}
			}
		}

		/// <summary>
		/// 激活等待任务
		/// </summary>
		void ActivateWaitEvents()
		{
			// The count is read once, so each waiting item is visited once; items put back at
			// the tail wait for the next call. The queue is locked, because the acquire and
			// write threads both call this and readers enqueue into it.
			lock (EventQueue)
			for (int i = 0, count = EventQueue.Count; i < count; i++)
			{
				// Each dequeued wait is either set or put back, and disabled or null ones are
				// dropped.
				var item = EventQueue.Dequeue();

				if (item == null) continue;
				//其他线程timeout之后要设置IsEnabled为false，下次再次读取的时候尝试从队列删除
				if (!item.IsEnabled) continue;
				//任务完成时强制激活
				if (TaskDone || item.ConditionHandler())
				{
					item.Set();
				}
				else
				{
					EventQueue.Enqueue(item);
				}
			}
		}

		#region RecordFile
		/// <summary>
		/// 记录文件时，打开记录文件
		/// </summary>
		/// <returns></returns>
		int CreateRecordFile()
		{
			// FileMode.Create replaces an existing file at that path.
			_fs = new FileStream(Record.FilePath, FileMode.Create);
			_wt = new BinaryWriter(_fs);
			return 0;
		}

		/// <summary>
		/// 写record文件
		/// </summary>
		/// <param name="data">数据</param>
		/// <param name="index">数据开始位置</param>
		/// <param name="count">数据写的个数</param>
		/// <returns></returns>
		int WriteDataToFile(byte[] data/*存放数据的序列*/, int index, int count)
		{
			// 具体读写操作 
			if (data == null)
				throw new ArgumentException(@"data parameter cannot be null!");

			// The bytes are the raw short values, interleaved by channel, in the order they came
			// from the circular buffer.
			_wt.Write(data, index, count);
			return 0;
		}

		/// <summary>
		/// 记录文件时，关闭记录文件
		/// </summary>
		/// <returns></returns>
		int CloseRecordFile()
		{
			// The writer is closed before its stream.
			_wt.Close();
			_fs.Close();
			return 0;
		}

		#endregion

		#region Private Method
		/// <summary>
		/// 根据采样范围（-0.2V~-10V）或者（0.2~10V），得到相应的驱动量程所对应的值，例如（-10V~10V)返回1，则对应驱动的-10V~+10V，（-2V~2V）则返回23，对应-2V~+2V
		/// </summary>
		/// <param name="rangeLow">采样低范围值（范围-0.2V~-10V）</param>
		/// <param name="rangeHigh">采样高范围值（范围0.2V~10V）</param>
		/// <returns>dwAD_Range，量程号 返回值小于0则为错误量程</returns>
		int GetVendorRange(double rangeLow, double rangeHigh)
		{
			// Picks the smallest range containing both bounds, widened to be symmetric. For
			// example, (-1.5, 0.5) gives 23, ±2 V; (-0.1, 0.3) gives 10, ±1 V, since 0.3 exceeds
			// 0.2.
			if (rangeLow >= rangeHigh || rangeLow < -10 || rangeHigh > 10)
				return JYErrorCode.ErrorParam;
			if (rangeLow >= -0.2 && rangeHigh <= 0.2)
				return 25;
			if (rangeLow >= -1 && rangeHigh <= 1)
				return 10;
			if (rangeLow >= -2 && rangeHigh <= 2)
				return 23;
			return 1;
		}


		/// <summary>
		/// 将AD的量程值转为量程大小
		/// </summary>
		/// <param name="AD_Range"></param>
		/// <returns>AD采集量程大小，如返回2则量程为+-1V</returns>
		double FullRange(int AD_Range)
		{
			// Returns the span width in volts. For example, code 23 gives 4.0, from −2 to +2 V.
			switch (AD_Range)
			{
				case 25:
					return 0.4;
				case 10:
					return 2.0;
				case 23:
					return 4.0;
				case 1:
					return 20.0;
				default:
					JYLog.Print(JYLogLevel.ERROR, "FullRange：不是软件原厂驱动中的量程");
					throw new JYDriverException(JYDriverExceptionPublic.ErrorParam);
			}
		}


		/// <summary>
		/// 配置AI参数
		/// </summary>
		/// <returns>0 OK，<0 失败</returns>
		int AIConfig()
		{
			// Builds the config word, trigger mode bits, trigger level, retrigger count and
			// post-trigger count, and passes them to UD_AI_1902_Config. Single mode skips timing
			// and trigger and sets only the terminal bits.
			short ret = 0;
			//后触发计数器
			uint uiPostmVal = 0;

			//采集范围及配置
		    ushort wConfig = 0;

			//触发方式
			ushort wAdTrigMode = 0;
			//外触发电平
			uint uiAdExtLevel = 0;
			//Retrigger参数
			uint reTriggerCount = 0;

			_enableRetrigger = false;
			if (Mode != AIMode.Single)
			{
				//设置采样速率
				double adjustedMaxSampleRateSingleChannel = _devHandle.IsAISync ?  
					_devHandle.MaxSampleRateSingleChannel : _devHandle.MaxSampleRateSingleChannel / Channels.Count;
				if (_adjustedSampleRate > adjustedMaxSampleRateSingleChannel)
					throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "Sample rate exceeds maxmium!");
				//时钟源选择
				switch (ClockSource)
				{
					case AIClockSource.Internal:
						wConfig |= 0;
						break;
					case AIClockSource.External:
						wConfig |= 128;
						break;
					default:
						return JYErrorCode.ErrorParam;
				}

				//计数器重载值
				var packCountVal =  (uint) (_devHandle.BoardClkRate / SampleRate);
				uint spectCountVal = (uint) (packCountVal / Channels.Count);
				
				//配置计数器
				if ((ret = USB61902Import.UD_AI_1902_CounterInterval(_devHandle.CardID, packCountVal, spectCountVal)) !=
					0)
				{
					return ret;
				}

				//调整触发类型
				if (Trigger.ReTriggerCount == 1)
					Trigger.ReTriggerCount--;
				//设置触发参数
				if (Trigger.Type != AITriggerType.Immediate)
				{

					// Each case ORs edge, polarity or gate bits into wAdTrigMode. Gated triggers
					// must come from ExtDigital and cannot be combined with retrigger.
					switch (Trigger.Type)
					{
						case AITriggerType.Analog:
							if (Trigger.Analog.Condition == AIAnalogTriggerCondition.RisingSlope)
								wAdTrigMode |= 64;
							else
								wAdTrigMode |= 0;
							break;
						case AITriggerType.Digital:
							switch (Trigger.Digital.Gate)
							{
								case AITriggerGate.HighActive:
									wAdTrigMode |= 128;
									wAdTrigMode |= 0;
									//Gated模式下，只能使用外部触发
									if (Trigger.Digital.Source != AIDigitalSource.ExtDigital)
									{
										JYLog.Print("Source must be configured as ExtDigital when GatedTrigger.");
										return JYErrorCode.ErrorParam;
									}
									if (Trigger.ReTriggerCount != 0)
									{
										JYLog.Print(JYLogLevel.ERROR, "Gate使能的情况下不支持重触发");
										return JYErrorCode.ErrorParam;
									}
									break;
								case AITriggerGate.LowActive:
									wAdTrigMode |= 128;
									wAdTrigMode |= 64;
									if(Trigger.Digital.Source!=AIDigitalSource.ExtDigital)
									{
										JYLog.Print("Source must be configured as ExtDigital when GatedTrigger.");
										return JYErrorCode.ErrorParam;
									}
									if (Trigger.ReTriggerCount != 0)
									{
										JYLog.Print(JYLogLevel.ERROR, "Gate使能的情况下不支持重触发");
										return JYErrorCode.ErrorParam;
									}
									break;
								case AITriggerGate.None:
									if (Trigger.Digital.Edge == AIClockEdge.Rising)
										wAdTrigMode |= 64;
									else
										wAdTrigMode |= 0;
									break;
								default:
									throw new ArgumentOutOfRangeException();

							}
							break;
						case AITriggerType.Immediate:
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
					//只有无Gate才有Delay
					if (Trigger.Digital.Gate == AITriggerGate.None)
					{
						//延迟触发
						if (Math.Abs(Trigger.Delay) == 0)
						{
						    wAdTrigMode |= 0;
						}
						else if (Trigger.Delay > 0)
						{
						    wAdTrigMode |= 256;
							// The delay is multiplied by the board clock and divided by 1e6,
							// giving clock ticks. For example, 50 with a 10 MHz clock gives 500.
							uiPostmVal = (uint) (_devHandle.BoardClkRate*Trigger.Delay/1000000);
						}
						else
						{
							JYLog.Print(JYLogLevel.ERROR, "Delay={0}", Trigger.Delay);
							return JYErrorCode.ErrorParam;
						}
					}
					//Retrigger判断
					if (Trigger.ReTriggerCount != 0)
					{
						//只要设置ReTriggerCount，Mode必须为Finite
						if (Mode != AIMode.Finite)
						{
							JYLog.Print(JYLogLevel.ERROR, "重触发只支持有限点模式");
							return JYErrorCode.ErrorParam;
						}
						//推迟开始模式
						if (Trigger.ReTriggerCount > 0)
						{
							reTriggerCount = (uint)Trigger.ReTriggerCount;
							wAdTrigMode |= 512;
							_enableRetrigger = true;
						}
						else if (Trigger.ReTriggerCount < 0)
						{
							reTriggerCount = 0;
							wAdTrigMode |= 512;
							_enableRetrigger = true;
						}
					}
					else
					{

						reTriggerCount = 0;
						_enableRetrigger = false;
					}
				}
				//Digital还是Analog
				switch (Trigger.Type)
				{
					case AITriggerType.Immediate:
						break;
					case AITriggerType.Digital:
						wAdTrigMode |= 49;
						break;
					case AITriggerType.Analog:
						//判断通道是否有正负输入
						if (Channels[0].Terminal == AITerminal.Pseudodifferential)
						{
							if ((int)Trigger.Analog.Source > (int)AIAnalogTriggerSource.CH7)
							{
								JYLog.Print(JYLogLevel.ERROR,"伪差分配置，模拟触发源：CH0~CH7");
								return JYErrorCode.CannotCall;
							}
						}
						switch (Trigger.Analog.Source)
						{
							case AIAnalogTriggerSource.CH0:
								// The source channel must be in Channels; otherwise FindIndex
								// returns -1 and the indexer throws ArgumentOutOfRangeException.
								// The level is 65536 × Level / span; for example, 1.0 V on a ±2 V
								// channel gives 16384.
								var fromChanIndex0 = Channels.FindIndex(t => t.ChannelID == 0);
								wAdTrigMode |= 32;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level/FullRange(GetVendorRange(Channels[fromChanIndex0].RangeLow, Channels[fromChanIndex0].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH1:
								var fromChanIndex1 = Channels.FindIndex(t => t.ChannelID == 1);
								wAdTrigMode |= 33;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex1].RangeLow, Channels[fromChanIndex1].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH2:
								var fromChanIndex2 = Channels.FindIndex(t => t.ChannelID == 2);
								wAdTrigMode |= 34;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex2].RangeLow, Channels[fromChanIndex2].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH3:
								var fromChanIndex3 = Channels.FindIndex(t => t.ChannelID == 3);
								wAdTrigMode |= 35;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex3].RangeLow, Channels[fromChanIndex3].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH4:
								var fromChanIndex4 = Channels.FindIndex(t => t.ChannelID == 4);
								wAdTrigMode |= 36;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex4].RangeLow, Channels[fromChanIndex4].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH5:
								var fromChanIndex5 = Channels.FindIndex(t => t.ChannelID == 5);
								wAdTrigMode |= 37;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex5].RangeLow, Channels[fromChanIndex5].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH6:
								var fromChanIndex6 = Channels.FindIndex(t => t.ChannelID == 6);
								wAdTrigMode |= 38;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex6].RangeLow, Channels[fromChanIndex6].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH7:
								var fromChanIndex7 = Channels.FindIndex(t => t.ChannelID == 7);
								wAdTrigMode |= 39;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex7].RangeLow, Channels[fromChanIndex7].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH8:
								var fromChanIndex8 = Channels.FindIndex(t => t.ChannelID == 8);
								wAdTrigMode |= 40;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex8].RangeLow, Channels[fromChanIndex8].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH9:
								var fromChanIndex9 = Channels.FindIndex(t => t.ChannelID == 9);
								wAdTrigMode |= 41;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex9].RangeLow, Channels[fromChanIndex9].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH10:
								var fromChanIndex10 = Channels.FindIndex(t => t.ChannelID == 10);
								wAdTrigMode |= 42;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex10].RangeLow, Channels[fromChanIndex10].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH11:
								var fromChanIndex11 = Channels.FindIndex(t=>t.ChannelID==11);
								wAdTrigMode |= 43;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex11].RangeLow, Channels[fromChanIndex11].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH12:
								var fromChanIndex12 = Channels.FindIndex(t => t.ChannelID == 12);
								wAdTrigMode |= 44;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex12].RangeLow, Channels[fromChanIndex12].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH13:
								var fromChanIndex13 = Channels.FindIndex(t => t.ChannelID == 13);
								wAdTrigMode |= 45;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex13].RangeLow, Channels[fromChanIndex13].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH14:
								var fromChanIndex14 = Channels.FindIndex(t => t.ChannelID == 14);
								wAdTrigMode |= 46;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex14].RangeLow, Channels[fromChanIndex14].RangeHigh))));
								break;
							case AIAnalogTriggerSource.CH15:
								var fromChanIndex15 = Channels.FindIndex(t => t.ChannelID == 15);
								wAdTrigMode |= 47;
								uiAdExtLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[fromChanIndex15].RangeLow, Channels[fromChanIndex15].RangeHigh))));
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}
						break;
					default:
						return JYErrorCode.ErrorParam;
				}
			}
			//依据AI通道类型设置配置
			switch (Channels[0].Terminal)
			{
				case AITerminal.RSE:
					wConfig |= 1;
					break;
				case AITerminal.NRSE:
					wConfig |= 0;
					break;
				case AITerminal.Pseudodifferential:
					wConfig |= 2;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			//返回小于0表示有错
			if ((ret = USB61902Import.UD_AI_1902_Config(_devHandle.CardID, wConfig, wAdTrigMode,
					uiAdExtLevel, reTriggerCount, uiPostmVal)) < 0)
			{
				return ret;
			}
			//配置成功
			return JYErrorCode.NoError;
		}

		/// <summary>
		/// 给Buffer中的元素刻度化为实际电压值
		/// </summary>
		/// <param name="rawData">原始由于数据，该数值被维持</param>
		/// <param name="scaledData">刻度化结果</param>
		/// <param name="samples">样点个数</param>
		/// <param name="scaleRange"></param>
		/// <returns></returns>
		int ScaleRawData(short[,] rawData, double[] scaledData, int samples, ushort[] scaleRange)
		{

			// Converts each raw value as raw/32768 times the half-span of its range code. For
			// example, raw 16384 with code 23 gives 0.5 × 2 = 1.0 V. An unknown code returns
			// ErrorParam.
			if (scaleRange.Length != rawData.GetLength(1))
			{
				JYLog.Print("scale range error!");
				return JYErrorCode.ErrorParam;
			}
			var channelCnt = (ushort)Channels.Count;
			//实际样点数
			var actualSamples = Math.Min((rawData.Length/Channels.Count),
				samples);
			for (var c = 0; c < channelCnt; c++)
			{
				var rangeVal = scaleRange[c];
				switch (rangeVal)
				{
					//加上系数
					case 1:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i * channelCnt + c] = rawData[i,c] / (32768.0) * 10;
						}

						break;
					case 23:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i * channelCnt + c] = rawData[i,c] / (32768.0) * 2;
						}

						break;
					case 10:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i * channelCnt + c] = rawData[i,c] / (32768.0) * 1;
						}

						break;
					case 25:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i * channelCnt + c] = rawData[i,c] / (32768.0) * 0.2;
						}
						break;
					default:
						return JYErrorCode.ErrorParam;
				}
			}
			return JYErrorCode.NoError;
		}

		/// <summary>
		/// 给Buffer中的元素刻度化为实际电压值
		/// </summary>
		/// <param name="rawData">原始由于数据，该数值被维持</param>
		/// <param name="scaledData">刻度化结果</param>
		/// <param name="samples">样点个数</param>
		/// <param name="scaleRange"></param>
		/// <returns></returns>
		int ScaleRawData(short[,] rawData, double[,] scaledData, int samples, ushort[] scaleRange)
		{
			//检查范围是否与通道一致

			if (scaleRange.Length != rawData.GetLength(1))
			{
				JYLog.Print("scale range error!");
				return JYErrorCode.ErrorParam;
			}
			//实际样点数
			var channelCnt = (ushort) rawData.GetLength(1);
			var actualSamples = Math.Min(rawData.GetLength(0), samples);
			for (var c = 0; c < channelCnt; c++)
			{
				var rangeVal = scaleRange[c];
				switch (rangeVal)
				{
					//加上系数
					case 1:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i, c] = rawData[i, c] / (32768.0) * 10;
						}

						break;
					case 23:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i, c] = rawData[i, c] / (32768.0) * 2;
						}

						break;
					case 10:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i, c] = rawData[i, c] / (32768.0) * 1;
						}

						break;
					case 25:
						for (uint i = 0; i < actualSamples; ++i)
						{
							//增益补偿 量程校正
							scaledData[i, c] = rawData[i, c] / (32768.0) * 0.2;
						}
						break;
					default:
						return JYErrorCode.ErrorParam;
				}
			}
			return JYErrorCode.NoError;
		}

		/// <summary>
		/// 得到通道号数组
		/// </summary>
		/// <returns>通道数组</returns>
		ushort[] GetChannelArray()
		{
			// Refills and returns the shared preallocated array for this channel count, so every
			// call hands out the same instance.
			for (var i = 0; i < Channels.Count; i++)
				_channelsArray[Channels.Count - 1][i] = (ushort)Channels[i].ChannelID;
			return _channelsArray[Channels.Count - 1];
		}

		/// <summary>
		/// 得到量程组
		/// </summary>
		/// <returns>量程数组</returns>
		ushort[] GetRangeArray()
		{
			// Like GetChannelArray, this overwrites the shared array with current range codes.
			// Callers that hold the array see later changes.
			for (var i = 0; i < Channels.Count; i++)
				_rangesArray[Channels.Count - 1][i] =
					(ushort)GetVendorRange(Channels[i].RangeLow, Channels[i].RangeHigh);
			return _rangesArray[Channels.Count - 1];
		}

		/// <summary>
		/// 得到SamplesToAcquire最近邻接的整数倍的数
		/// </summary>
		/// <param name="requestSize">用户请求的值</param>
		/// <param name="blockSize">搁置大小n</param>
		/// <returns>满足nblockSize数组里最大的</returns>
		static uint GetNearestOfMBlocksize(uint requestSize, uint blockSize)
		{
			// Rounds up to the next multiple of blockSize by stepping one at a time. For example,
			// 1000 with a block of 256 gives 1024. A block size of 0 returns the request
			// unchanged.
			if (blockSize <= 0) return requestSize;
			while (true)
			{
				if (requestSize % blockSize == 0)
					break;
				requestSize++;
			}
			return requestSize;
		}

		/// <summary>
		/// 得到离最近的2的n次方
		/// </summary>
		/// <param name="a">请求值</param>
		/// <returns>2的m次方</returns>
		uint GetNearest2N(uint a)
		{
			// Rounds up to a power of two. For 100, the top bit reaches bit 31 on pass 24 with
			// other bits set, so 1 << 7 = 128. An exact power such as 64 stays 64, and 0 gives 1.
			uint ret = 1;
			if (a <= 0)
				return ret;
			for (var i = 0; i < 32; i++)
			{
				a <<= 1;
				if ((a & 0x80000000) == 0x80000000)
				{
					//不是2的整数次幂 注意优先级
					if ((a & 0x7fffffff) > 0)
						ret <<= 32 - i - 1;
					else //恰为2的整数次幂
						ret <<= 32 - i - 2;
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// 配置采集，包括双缓冲，双缓冲传送数据量，每通道样本数等设置,函数优化为配置不同模式
		/// </summary>
		/// <returns></returns>
		int ConfigContAcq()
		{

			// _AIDoubleBuffSize is set in samples per channel. The unmanaged buffer allocated
			// below holds that many rows for all channels.
			_enableAIDbfMode = false;
			switch (Mode)
			{
				case AIMode.Single:
					return JYErrorCode.CannotCall;
				case AIMode.Finite:
					//如果设置0则配置为单缓冲双通道轮询获取
					if (Trigger.ReTriggerCount == 0)
					{
						// Two 0.1 s halves. For example, 1000 Hz gives 200. Below 5 Hz the product
						// truncates to 0, so it is raised to 1.
						_AIDoubleBuffSize = (uint)(_adjustedSampleRate * _doubleBufferLength * 2);
						_AIDoubleBuffSize = _AIDoubleBuffSize == 0 ? 1 : _AIDoubleBuffSize;
						var preAIDoubleBuffSize = GetNearestOfMBlocksize(_AIDoubleBuffSize,
							_devHandle.AIDBFBlockSize);
						//如果给出的数据大于4个双缓冲的话则开启双缓冲模式，注意取整，SamplesToAcquire 必须是阈值的整数倍
						if (SamplesToAcquire >= preAIDoubleBuffSize * 8 && Trigger.Type == AITriggerType.Immediate)
						{
							_AIDoubleBuffSize = preAIDoubleBuffSize;
							_enableAIDbfMode = true;
						}
						else
						{
							_AIDoubleBuffSize = GetNearestOfMBlocksize((uint)SamplesToAcquire,
								_devHandle.AIDBFBlockSize);
						}
					}
					else //判断是否具有推迟开始功能
					{
						_AIDoubleBuffSize = GetNearestOfMBlocksize((uint)SamplesToAcquire,
							_devHandle.AIDBFBlockSize);
						// -1 uses two retrigger blocks as a double buffer. A positive count
						// allocates one block per trigger.
						if (Trigger.ReTriggerCount == -1)
						{
							//开启双缓冲模式
							_enableAIDbfMode = true;
							_AIDoubleBuffSize *= 2;
						}
						else
						{
							_enableAIDbfMode = false;
							_AIDoubleBuffSize *= (uint)Trigger.ReTriggerCount;
						}
					}

					break;
				case AIMode.Continuous:
					_AIDoubleBuffSize = (uint)(_adjustedSampleRate * _doubleBufferLength * 2);
					_AIDoubleBuffSize = _AIDoubleBuffSize == 0 ? 1 : _AIDoubleBuffSize;
					_AIDoubleBuffSize = GetNearestOfMBlocksize(_AIDoubleBuffSize, _devHandle.AIDBFBlockSize);
					_enableAIDbfMode = true;
					break;
				case AIMode.Record:
					//各种模式必须为双缓冲模式，因为有些采集量超过了驱动的缓冲区
					_AIDoubleBuffSize = (uint)(_adjustedSampleRate * _doubleBufferLength * 2);
					_AIDoubleBuffSize = _AIDoubleBuffSize == 0 ? 1 : _AIDoubleBuffSize;
					_AIDoubleBuffSize = GetNearestOfMBlocksize(_AIDoubleBuffSize, _devHandle.AIDBFBlockSize);
					_enableAIDbfMode = true;
					break;

			}
			//AIDBF Mode
			var ret = USB61902Import.UD_AI_AsyncDblBufferMode(_devHandle.CardID, _enableAIDbfMode);
			if (ret < 0)
			{
				JYLog.Print("配置AI双缓冲失败！errorcode={0}", ret);
				return ret;
			}

           // Two bytes per value plus 16 spare bytes for alignment. For example, 200 samples with
           // 2 channels gives 816 bytes.
           _AIReadbuffer = Marshal.AllocHGlobal((int)_AIDoubleBuffSize * Channels.Count * 2 + 16);

		   // Rounds the address up to the next multiple of 16. For example, an address ending in
		   // 0x1008 becomes 0x1010.
		   _AIReadbuffer_alignment = new IntPtr(16L * (((long)_AIReadbuffer + 15L) / 16L));
		   return JYErrorCode.NoError;
		}
		/// <summary>
		/// 从驱动程序缓冲区取出数据放到线程池缓冲区
		/// </summary>
		/// <param name="retbuffer">数据缓冲区</param>
		/// <param name="stopped">AI是否完成</param>
		/// <returns>取出的数据长度</returns>
		int FetchBuffer(ref short[] retbuffer, ref bool stopped)
		{
			//判断是否启动AI
			if (!_aiStarted)
			{
				JYLog.Print("FetchBuffer Error, AI 未启动！");
				return -1;
			}

			short ret = 0;
			stopped = false;
			if (_enableAIDbfMode)
			{

				if (_enableRetrigger) //是否使能Retrigger
				{
					byte onceHalfReady;
					byte retrigStopped;
					uint transferCount;
					/* 检测是否有缓冲区半满信号产生 */
					ret = USB61902Import.UD_AI_AsyncReTrigNextReady(_devHandle.CardID,
							out onceHalfReady, out retrigStopped, out transferCount);
					// stopped follows the driver even when no half was ready, so ThdAcquireData
					// can end the task without data.
					stopped = retrigStopped == 1;
					if (ret == 0)
					{
						//有半满信号
						if (onceHalfReady == 1)
						{
							// One half-buffer is transferred into the aligned buffer, and half the
							// values are copied out.
							ret = USB61902Import.UD_AI_AsyncDblBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment);
							if (ret != 0)
							{
								_threadException.AppendThreadException(new JYDriverException(ret,
									"Inner Exception"));
								return ret;
							}
							//执行数据拷贝动作,buffer,offset,size
							
							Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0,
								(int) (_AIDoubleBuffSize * Channels.Count/2));
						}
						// When the retrigger sequence has stopped, the driver acquisition is
						// cleared here.
						if (retrigStopped == 1)
						{
							//clear 
							if ((ret = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID,
									out transferCount)) != 0)
							{
								_threadException.AppendThreadException(new JYDriverException(ret,
									"Inner Exception"));
								return ret;
							}
						}
						return onceHalfReady == 1 ? (int) (_AIDoubleBuffSize * Channels.Count/2) : 0;
					}
					_threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
					JYLog.Print("UD_AI_AsyncReTrigNextReady Error, code = {0}", ret);
					return ret;
				}
				//获取数据
				byte halfReady;
				byte stop;
				// A failed half-ready check returns 0, not the error code, after storing the
				// exception, so the thread keeps polling.
				if ((ret = USB61902Import.UD_AI_AsyncDblBufferHalfReady(_devHandle.CardID, out halfReady,
						out stop)) < 0)
				{
					JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", ret);
					_threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
					return 0;
				}
				stopped = stop == 1;
				if (halfReady == 1)
				{
					_fetchCnt++; //仅仅用于调试
				    ret = USB61902Import.UD_AI_AsyncDblBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment);
					if (ret != 0)
					{
						JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", ret);
						_threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
						return ret;
					}

					//把非托管语言中的缓冲区中的数据拷贝到托管语言中去
					Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, (int)_AIDoubleBuffSize * Channels.Count / 2);
					// Each half-buffer is half of all values. For example, 200 samples with 2
					// channels returns 200.
					return (int)(_AIDoubleBuffSize * Channels.Count) / 2;
				}
			}
			else
			{
				if (_enableRetrigger)
				{
					byte onceHalfReady;
					byte retrigStopped;
					uint transferCount;
					/* 检测是否有缓冲区半满信号产生 */
					if ((ret = USB61902Import.UD_AI_AsyncReTrigNextReady(_devHandle.CardID,
							out onceHalfReady, out retrigStopped, out transferCount)) == 0)
					{
						// A block is fetched only when the driver count covers one more whole
						// trigger block. For example, SamplesToAcquire 1000, block 256 and 2
						// channels give 2048 values per block; afterwards the counter is 2048.
						var nearestOfM = GetNearestOfMBlocksize((uint)SamplesToAcquire, _devHandle.AIDBFBlockSize);
						//有一个完整的触发数据块写入
						if (transferCount >= _finiteRetriggerFetchSamples + nearestOfM * Channels.Count)
						{
							ret = USB61902Import.UD_AI_AsyncBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment,
								(uint)_finiteRetriggerFetchSamples, (uint)(nearestOfM * Channels.Count));
							_finiteRetriggerFetchSamples += (int)(nearestOfM * Channels.Count);
							// The last block ends the task: stopped is reported with it.
							stopped = retrigStopped == 1 && transferCount == _finiteRetriggerFetchSamples;
							// The copy length and return value are the running total of values
							// fetched, not just the latest block.
							Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, _finiteRetriggerFetchSamples);
							return _finiteRetriggerFetchSamples;
						}
						// A stop with no whole block left to fetch clears the acquisition here, and
						// stopped is reported with no data.
						if (retrigStopped == 1)
						{
							stopped = true;
							//stop
							if ((ret = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID,
									out transferCount)) !=
								0)
							{
								_threadException.AppendThreadException(new JYDriverException(ret,
									"Inner Exception"));
								return ret;
							}
						}
						return 0;
					}
					JYLog.Print("UD_AI_AsyncReTrigNextReady Error, code = {0}", ret);
				    _threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
					return ret;
				}
						//获取数据
				byte isStopped;
				uint counter;
				//检查异步采集是否完成
				ret = USB61902Import.UD_AI_AsyncCheck(_devHandle.CardID, out isStopped, out counter);
				stopped = isStopped == 1;
				if (ret != 0)
				{
					_threadException.AppendThreadException(new JYDriverException(ret,
						"Inner Exception"));
					return ret;
				}
				if (isStopped == 1)
				{
					if ((ret = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID,
							out counter)) !=
						0)
					{
						_threadException.AppendThreadException(new JYDriverException(ret,
							"Inner Exception"));
						return ret;
					}

					Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0,(int)(_AIDoubleBuffSize * Channels.Count));
					return (int)(_AIDoubleBuffSize * Channels.Count);
				}
			}
			// Reached when no half-buffer is ready yet in double-buffer mode, or when a
			// single-buffer acquisition has not stopped.
			return 0;
		}
		#endregion
	}
}
