/*
 * Sets up a finite two-channel acquisition on board 0, reads it, stops the task and prints the
 * first eight scans.
 */
using System;
using JYUSB61901;

namespace JYUSB61901.Example
{
	/// <summary>
	/// 示例：在Board 0上以10 kHz对通道0和1各采集1000点（Finite模式），打印前几次扫描
	/// </summary>
	static class Program
	{
		static void Main()
		{
			var task = new JYUSB61901AITask(0);
			task.AddChannel(new[] { 0, 1 }, -10, 10);
			task.Mode = AIMode.Finite;
			task.SampleRate = 10000;
			task.SamplesToAcquire = 1000;

			// Rows are scans and columns are channels: 1000 samples for each of the two channels
			// added.
			var data = new double[1000, 2];
			task.ReadData(ref data);
			task.Stop();

			Console.WriteLine("scan    CH0 (V)    CH1 (V)");
			for (var i = 0; i < 8; i++)
				Console.WriteLine("{0,4} {1,10:F4} {2,10:F4}", i, data[i, 0], data[i, 1]);
		}
	}
}
