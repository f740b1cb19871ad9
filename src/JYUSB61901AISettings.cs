namespace JYUSB61901
{
	/// <summary>
	/// AI工作模式
	/// </summary>
	public enum AIMode
	{
		/// <summary>
		/// 单点采集
		/// </summary>
		Single,
		/// <summary>
		/// 有限点采集
		/// </summary>
		Finite,
		/// <summary>
		/// 连续采集
		/// </summary>
		Continuous,
		/// <summary>
		/// 记录到文件
		/// </summary>
		Record
	}

	/// <summary>
	/// 通道的接线方式
	/// </summary>
	public enum AITerminal
	{
		/// <summary>
		/// 非参考单端
		/// </summary>
		NRSE,
		/// <summary>
		/// 参考单端
		/// </summary>
		RSE,
		/// <summary>
		/// 伪差分
		/// </summary>
		Pseudodifferential
	}

	/// <summary>
	/// 采样时钟源
	/// </summary>
	public enum AIClockSource
	{
		/// <summary>
		/// 内部时钟
		/// </summary>
		Internal,
		/// <summary>
		/// 外部时钟
		/// </summary>
		External
	}

	/// <summary>
	/// 时钟或数字触发的边沿
	/// </summary>
	public enum AIClockEdge
	{
		/// <summary>
		/// 上升沿
		/// </summary>
		Rising,
		/// <summary>
		/// 下降沿
		/// </summary>
		Falling
	}

	/// <summary>
	/// 触发类型
	/// </summary>
	public enum AITriggerType
	{
		/// <summary>
		/// 立即开始
		/// </summary>
		Immediate,
		/// <summary>
		/// 数字触发
		/// </summary>
		Digital,
		/// <summary>
		/// 模拟触发
		/// </summary>
		Analog
	}

	/// <summary>
	/// 数字触发的门控方式
	/// </summary>
	public enum AITriggerGate
	{
		/// <summary>
		/// 无门控
		/// </summary>
		None,
		/// <summary>
		/// 高电平有效
		/// </summary>
		HighActive,
		/// <summary>
		/// 低电平有效
		/// </summary>
		LowActive
	}

	/// <summary>
	/// 模拟触发源通道
	/// </summary>
	public enum AIAnalogTriggerSource
	{
		/// <summary>
		/// 通道0
		/// </summary>
		CH0,
		/// <summary>
		/// 通道1
		/// </summary>
		CH1,
		/// <summary>
		/// 通道2
		/// </summary>
		CH2,
		/// <summary>
		/// 通道3
		/// </summary>
		CH3,
		/// <summary>
		/// 通道4
		/// </summary>
		CH4,
		/// <summary>
		/// 通道5
		/// </summary>
		CH5,
		/// <summary>
		/// 通道6
		/// </summary>
		CH6,
		/// <summary>
		/// 通道7
		/// </summary>
		CH7,
		/// <summary>
		/// 通道8
		/// </summary>
		CH8,
		/// <summary>
		/// 通道9
		/// </summary>
		CH9,
		/// <summary>
		/// 通道10
		/// </summary>
		CH10,
		/// <summary>
		/// 通道11
		/// </summary>
		CH11,
		/// <summary>
		/// 通道12
		/// </summary>
		CH12,
		/// <summary>
		/// 通道13
		/// </summary>
		CH13,
		/// <summary>
		/// 通道14
		/// </summary>
		CH14,
		/// <summary>
		/// 通道15
		/// </summary>
		CH15
	}

	/// <summary>
	/// 模拟触发条件
	/// </summary>
	public enum AIAnalogTriggerCondition
	{
		/// <summary>
		/// 上升斜率
		/// </summary>
		RisingSlope,
		/// <summary>
		/// 下降斜率
		/// </summary>
		FallingSlope
	}

	/// <summary>
	/// 数字触发源
	/// </summary>
	public enum AIDigitalSource
	{
		/// <summary>
		/// 外部数字触发输入
		/// </summary>
		ExtDigital
	}

	/// <summary>
	/// 记录模式
	/// </summary>
	public enum RecordMode
	{
		/// <summary>
		/// 记录Length秒后结束
		/// </summary>
		Finite,
		/// <summary>
		/// 一直记录至调用Stop
		/// </summary>
		Infinite
	}

	/// <summary>
	/// 采集通道
	/// </summary>
	public class AIChannel
	{
		/// <summary>
		/// 构造采集通道
		/// </summary>
		/// <param name="channelId">通道号</param>
		/// <param name="rangeLow">低量程（V）</param>
		/// <param name="rangeHigh">高量程（V）</param>
		/// <param name="terminal">接线方式</param>
		public AIChannel(int channelId, double rangeLow, double rangeHigh, AITerminal terminal)
		{
			ChannelID = channelId;
			RangeLow = rangeLow;
			RangeHigh = rangeHigh;
			Terminal = terminal;
		}

		/// <summary>
		/// 通道号
		/// </summary>
		public int ChannelID { get; }
		/// <summary>
		/// 低量程（V）
		/// </summary>
		public double RangeLow { get; }
		/// <summary>
		/// 高量程（V）
		/// </summary>
		public double RangeHigh { get; }
		/// <summary>
		/// 接线方式
		/// </summary>
		public AITerminal Terminal { get; }
	}

	/// <summary>
	/// 模拟触发设置
	/// </summary>
	public class AIAnalogTrigger
	{
		/// <summary>
		/// 触发源通道
		/// </summary>
		public AIAnalogTriggerSource Source { get; set; }
		/// <summary>
		/// 触发电平（V）
		/// </summary>
		public double Level { get; set; }
		/// <summary>
		/// 触发条件
		/// </summary>
		public AIAnalogTriggerCondition Condition { get; set; }
	}

	/// <summary>
	/// 数字触发设置
	/// </summary>
	public class AIDigitalTrigger
	{
		/// <summary>
		/// 触发源
		/// </summary>
		public AIDigitalSource Source { get; set; }
		/// <summary>
		/// 触发边沿
		/// </summary>
		public AIClockEdge Edge { get; set; }
		/// <summary>
		/// 门控方式
		/// </summary>
		public AITriggerGate Gate { get; set; }
	}

	/// <summary>
	/// 采集触发器
	/// </summary>
	public class AITrigger
	{
		/// <summary>
		/// 构造采集触发器
		/// </summary>
		/// <param name="type">触发类型</param>
		/// <param name="gate">数字触发的门控方式</param>
		/// <param name="reTriggerCount">重触发次数，0为不重触发，-1为无限次</param>
		/// <param name="delay">触发延迟（µs）</param>
		public AITrigger(AITriggerType type, AITriggerGate gate, int reTriggerCount, double delay)
		{
			Type = type;
			Digital.Gate = gate;
			ReTriggerCount = reTriggerCount;
			Delay = delay;
		}

		/// <summary>
		/// 触发类型
		/// </summary>
		public AITriggerType Type { get; set; }
		/// <summary>
		/// 重触发次数，0为不重触发，-1为无限次
		/// </summary>
		public int ReTriggerCount { get; set; }
		/// <summary>
		/// 触发延迟（µs）
		/// </summary>
		public double Delay { get; set; }
		/// <summary>
		/// 模拟触发设置
		/// </summary>
		public AIAnalogTrigger Analog { get; } = new AIAnalogTrigger();
		/// <summary>
		/// 数字触发设置
		/// </summary>
		public AIDigitalTrigger Digital { get; } = new AIDigitalTrigger();
	}

	/// <summary>
	/// 记录到文件的设置
	/// </summary>
	public class AIRecord
	{
		/// <summary>
		/// 记录文件路径
		/// </summary>
		public string FilePath { get; set; }
		/// <summary>
		/// 记录模式
		/// </summary>
		public RecordMode Mode { get; set; }
		/// <summary>
		/// 记录时长（s），Finite模式有效
		/// </summary>
		public double Length { get; set; }
	}
}
