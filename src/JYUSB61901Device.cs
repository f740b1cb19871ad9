using System.Collections.Generic;

namespace JYUSB61901
{
	/// <summary>
	/// 板卡：每个Board号一个对象，第一次获取时向UD-DASK注册
	/// </summary>
	public sealed class JYUSB61901Device
	{
		//UD-DASK中该板卡的类型号
		const ushort CardType = 1902;
		static readonly Dictionary<ushort, JYUSB61901Device> _devices = new Dictionary<ushort, JYUSB61901Device>();

		JYUSB61901Device(ushort cardId)
		{
			CardID = cardId;
		}

		/// <summary>
		/// 获取指定Board号的板卡，注册失败时返回null
		/// </summary>
		/// <param name="boardNum">Board号</param>
		/// <returns>板卡对象，同一Board号总是同一对象</returns>
		public static JYUSB61901Device GetInstance(ushort boardNum)
		{
			lock (_devices)
			{
				JYUSB61901Device device;
				if (!_devices.TryGetValue(boardNum, out device))
				{
					var cardId = USB61902Import.UD_Register_Card(CardType, boardNum);
					if (cardId < 0)
					{
						JYLog.Print(JYLogLevel.ERROR, "UD_Register_Card Failed! Error Code:{0}", cardId);
						return null;
					}
					device = new JYUSB61901Device((ushort)cardId);
					_devices.Add(boardNum, device);
				}
				return device;
			}
		}

		/// <summary>
		/// UD_Register_Card返回的板卡句柄
		/// </summary>
		public ushort CardID { get; }
		/// <summary>
		/// 单端通道数
		/// </summary>
		public uint SEChannelCount => 16;
		/// <summary>
		/// 差分通道数
		/// </summary>
		public uint DiffChannelCount => 8;
		/// <summary>
		/// 板卡时基（Hz）
		/// </summary>
		public double BoardClkRate => 80e6;
		/// <summary>
		/// 单通道最大采样率（S/s）
		/// </summary>
		public double MaxSampleRateSingleChannel => 250000;
		/// <summary>
		/// 各通道是否同步采样，多路复用时为false
		/// </summary>
		public bool IsAISync => false;
		/// <summary>
		/// 双缓冲大小须为该值的整数倍
		/// </summary>
		public uint AIDBFBlockSize => 256;
		/// <summary>
		/// AI是否已被某个Task占用
		/// </summary>
		public bool AIReserved { get; set; }
	}
}
