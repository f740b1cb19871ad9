/*
 * Checks the analog-input task in single-point, finite and continuous modes against StubInput
 * channel data. Each test builds a task through NewTask or directly, reads in the shapes the task
 * accepts, and checks the results against StubInput.Code or the driver error that Expect.Error
 * names. The tests also cover call order and sharing of the board: a second task can start only
 * once the first has stopped.
 */
using System;
using System.Threading;
using Xunit;

namespace JYUSB61901.Tests
{
	public class AcquisitionTests
	{
		/// <summary>
		/// Every channel gets the range -10 to 10, so a code converts to volts as code * 10 /
		/// 32768.
		/// </summary>
		static JYUSB61901AITask NewTask(AIMode mode, double sampleRate, params int[] channels)
		{
			var task = new JYUSB61901AITask(0) { Mode = mode, SampleRate = sampleRate };
			task.AddChannel(channels, -10, 10);
			return task;
		}

		[Fact]
		public void SinglePointReadsTheInputVoltages()
		{
			StubInput.Use(new[] { 1.5 }, new double[0], new double[0], new[] { -7.25, 3 });
			var task = NewTask(AIMode.Single, 1000, 0, 3);
			var values = new double[2];
			task.ReadSinglePoint(ref values);
			Assert.Equal(1.5, values[0], 3);
			Assert.Equal(-7.25, values[1], 3);

			// With one channel left, the two-value array no longer matches and gives
			// UserBufferError, while the scalar overload reads channel 0.
			task.RemoveChannel(3);
			Expect.Error(JYDriverExceptionPublic.UserBufferError, () => task.ReadSinglePoint(ref values));
			var value = 0.0;
			task.ReadSinglePoint(ref value);
			Assert.Equal(1.5, value, 3);

			task.Mode = AIMode.Finite;
			var one = new double[1];
			Expect.Error(JYDriverExceptionPublic.CannotCall, () => task.ReadSinglePoint(ref one));
		}

		[Fact]
		public void FiniteReadsEveryScanScaledByEachChannelsRange()
		{
			// Each channel's range is ±scale, so volts = code * scale / 32768; for example, code
			// 16384 on channel 1 (±2) reads as 1 V.
			var scales = new[] { 10, 2, 1, 0.2 };
			StubInput.Use(Array.ConvertAll(scales, StubInput.Ramp));
			var task = new JYUSB61901AITask(0) { SampleRate = 10000, SamplesToAcquire = 1000 };
			task.AddChannel(new[] { 0, 1, 2, 3 }, Array.ConvertAll(scales, s => -s), scales);

			// The four reads take consecutive blocks of 250 scans, 1000 in total as
			// SamplesToAcquire asks, and there is no Start call before them.
			var volts = new double[250, 4];
			var flatVolts = new double[1000];
			var codes = new short[250, 4];
			var flatCodes = new short[1000];
			task.ReadData(ref volts);
			task.ReadData(ref flatVolts);
			task.ReadRawData(ref codes);
			task.ReadRawData(ref flatCodes);
			Assert.True(task.WaitUntilDone(1000));

			for (var i = 0; i < 250; i++)
				for (var c = 0; c < 4; c++)
				{
					// Flat buffers interleave channels within each scan, so channel c of scan i
					// sits at i * 4 + c.
					Assert.Equal(StubInput.Code(i) * scales[c] / 32768, volts[i, c], 9);
					Assert.Equal(StubInput.Code(250 + i) * scales[c] / 32768, flatVolts[i * 4 + c], 9);
					Assert.Equal(StubInput.Code(500 + i), codes[i, c]);
					Assert.Equal(StubInput.Code(750 + i), flatCodes[i * 4 + c]);
				}
		}

		[Fact]
		public void FiniteDoubleBufferDeliversEveryScanOnce()
		{
			StubInput.Use(StubInput.Ramp(10));
			var task = NewTask(AIMode.Finite, 10000, 0);
			// 20000 scans at 10 kHz last 2 s, and every index must match Code(i), so no scan may
			// be repeated or skipped.
			task.SamplesToAcquire = 20000;
			task.Start();
			var codes = new short[20000];
			task.ReadRawData(ref codes, 5000);
			Assert.True(task.WaitUntilDone(1000));
			for (var i = 0; i < codes.Length; i++)
				Assert.Equal(StubInput.Code(i), codes[i]);
		}

		[Fact]
		public void FiniteChecksTheReadLengthAndTheRate()
		{
			var task = NewTask(AIMode.Finite, 300, 0, 1);
			// The rate 80e6 / 300 gives 266666.67, which is not whole; the test expects 80e6 /
			// 266667, about 299.9996, back.
			Assert.Equal(80e6 / 266667, task.SampleRate);
			task.SamplesToAcquire = 100;
			// 101 scans exceed SamplesToAcquire of 100.
			var tooLong = new double[101, 2];
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.ReadData(ref tooLong));
			task.SampleRate = 130000;
			Expect.Error(JYDriverExceptionPublic.ErrorParam, task.Start);
		}

		[Fact]
		public void ContinuousReadsFollowEachOtherUntilStop()
		{
			StubInput.Use(StubInput.Ramp(10), StubInput.Ramp(-10));
			var task = NewTask(AIMode.Continuous, 20000, 0, 1);
			task.Start();
			var codes = new short[1500, 2];
			for (var read = 0; read < 4; read++)
			{
				task.ReadRawData(ref codes, 1000);
				for (var i = 0; i < 1500; i++)
				{
					// Read r holds scans r * 1500 onward, so each read continues where the last
					// one ended.
					Assert.Equal(StubInput.Code(read * 1500 + i), codes[i, 0]);
					Assert.Equal(-StubInput.Code(read * 1500 + i), codes[i, 1]);
				}
			}
			task.Stop();
			// Once stopped, the board is free for a new continuous task.
			var next = NewTask(AIMode.Continuous, 20000, 0);
			next.Start();
			next.Stop();
		}

		[Fact]
		public void ContinuousOverflowsTheBufferLengthSetByTheUser()
		{
			StubInput.Use();
			var task = NewTask(AIMode.Continuous, 1000, 0);
			// A buffer of 1000 samples at 1000 S/s fills in 1 s, so sleeping 1.5 s overflows it
			// before the read.
			task.BufLenInSamples = 1000;
			task.Start();
			try
			{
				Thread.Sleep(1500);
				var data = new double[100];
				Expect.Error(JYDriverExceptionPublic.BufferOverflow, () => task.ReadData(ref data, 1000));
			}
			finally
			{
				task.Stop();
			}
		}

		[Fact]
		public void ContinuousKeepsTheCallOrderAndTheBoard()
		{
			StubInput.Use();
			var task = NewTask(AIMode.Continuous, 1000, 0);
			var data = new double[2000];
			Expect.Error(JYDriverExceptionPublic.IncorrectCallOrder, () => task.ReadData(ref data));
			task.Start();
			try
			{
				Expect.Error(JYDriverExceptionPublic.IncorrectCallOrder, () => task.AddChannel(1, -10, 10));
				// A second task cannot start while this one runs.
				Expect.Error(JYDriverExceptionPublic.CannotCall, () => NewTask(AIMode.Continuous, 1000, 1).Start());
				// 2000 samples at 1000 S/s need 2 s, more than the 100 timeout allows.
				Expect.Error(JYDriverExceptionPublic.TimeOut, () => task.ReadData(ref data, 100));
				var done = false;
				// In continuous mode WaitUntilDone blocks until Stop is called from another
				// thread, and then it returns true.
				var waiter = new Thread(() => done = task.WaitUntilDone());
				waiter.Start();
				Thread.Sleep(100);
				Assert.True(waiter.IsAlive);
				task.Stop();
				Assert.True(waiter.Join(1000));
				Assert.True(done);
			}
			finally
			{
				task.Stop();
			}
		}
	}
}
