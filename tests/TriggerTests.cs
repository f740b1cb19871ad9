/*
 * Runs triggered acquisitions on two channels that carry the same ramp and checks the raw codes
 * block by block. It also checks that Start rejects invalid trigger setups.
 */
using System;
using Xunit;

namespace JYUSB61901.Tests
{
	public class TriggerTests
	{
		static JYUSB61901AITask NewTask(AITrigger trigger, AITerminal terminal = AITerminal.NRSE)
		{
			// All tasks use 1000 samples at 10 kHz on two ±10 V channels, so only the trigger
			// differs.
			var task = new JYUSB61901AITask(0) { SampleRate = 10000, SamplesToAcquire = 1000, Trigger = trigger };
			task.AddChannel(new[] { 0, 1 }, -10, 10, terminal);
			return task;
		}

		/// <summary>
		/// 读取blocks个1000次扫描的块，第k块应从输入的第k×1024次扫描开始（每次触发采集1024次扫描）
		/// </summary>
		static void AssertBlocks(JYUSB61901AITask task, int blocks)
		{
			var codes = new short[1000, 2];
			for (var block = 0; block < blocks; block++)
			{
				task.ReadRawData(ref codes, 1000);
				for (var i = 0; i < 1000; i++)
				{
					// Block k starts 1024 scans into the ramp. For example, block 1, scan 5
					// expects Code(1029) = 1029 - 16384 = -15355.
					Assert.Equal(StubInput.Code(block * 1024 + i), codes[i, 0]);
					Assert.Equal(StubInput.Code(block * 1024 + i), codes[i, 1]);
				}
			}
		}

		[Fact]
		public void TriggeredFiniteAcquisitionReturnsTheInput()
		{
			StubInput.Use(StubInput.Ramp(10), StubInput.Ramp(10));
			// Each trigger kind runs without delay and then with 50 µs. The expected codes are the
			// same, so the delay must not shift which scans are returned.
			foreach (var delay in new[] { 0, 50.0 })
			{
				var gated = new AITrigger(AITriggerType.Digital, AITriggerGate.HighActive, 0, delay);
				gated.Digital.Source = AIDigitalSource.ExtDigital;
				var analog = new AITrigger(AITriggerType.Analog, AITriggerGate.None, 0, delay);
				analog.Analog.Source = AIAnalogTriggerSource.CH1;
				analog.Analog.Level = 2.5;
				analog.Analog.Condition = AIAnalogTriggerCondition.FallingSlope;
				var edge = new AITrigger(AITriggerType.Digital, AITriggerGate.None, 0, delay);
				edge.Digital.Edge = AIClockEdge.Falling;
				foreach (var trigger in new[] { edge, gated, analog })
				{
					var task = NewTask(trigger);
					AssertBlocks(task, 1);
					Assert.True(task.WaitUntilDone(1000));
				}
			}
		}

		[Fact]
		public void FiniteRetriggerEndsAfterTheLastTrigger()
		{
			StubInput.Use(StubInput.Ramp(10), StubInput.Ramp(10));
			var task = NewTask(new AITrigger(AITriggerType.Digital, AITriggerGate.None, 3, 0));
			try
			{
				AssertBlocks(task, 3);
				Assert.True(task.WaitUntilDone(1000));
				// Checks that a new task on the same board can start once the retriggered one is
				// done.
				var next = NewTask(new AITrigger(AITriggerType.Immediate, AITriggerGate.None, 0, 0));
				next.Start();
				next.Stop();
			}
			finally
			{
				task.Stop();
			}
		}

		[Fact]
		public void EndlessRetriggerDeliversBlocksUntilStop()
		{
			StubInput.Use(StubInput.Ramp(10), StubInput.Ramp(10));
			var task = NewTask(new AITrigger(AITriggerType.Digital, AITriggerGate.None, -1, 0));
			try
			{
				AssertBlocks(task, 4);
				// With a retrigger count of -1, the task must still be running after four blocks.
				Assert.False(task.WaitUntilDone(100));
			}
			finally
			{
				task.Stop();
			}
		}

		[Fact]
		public void StartRefusesWrongTriggerSettings()
		{
			// Each Start must fail. The cases are gating combined with retrigger, retrigger in
			// Continuous mode, a negative delay, and analog source CH8 on pseudodifferential
			// channels, which expects CannotCall.
			var gated = new AITrigger(AITriggerType.Digital, AITriggerGate.LowActive, 2, 0);
			Expect.Error(JYDriverExceptionPublic.ErrorParam, NewTask(gated).Start);
			var continuous = NewTask(new AITrigger(AITriggerType.Digital, AITriggerGate.None, 2, 0));
			continuous.Mode = AIMode.Continuous;
			Expect.Error(JYDriverExceptionPublic.ErrorParam, continuous.Start);
			Expect.Error(JYDriverExceptionPublic.ErrorParam, NewTask(new AITrigger(AITriggerType.Analog, AITriggerGate.None, 0, -1)).Start);
			var analog = new AITrigger(AITriggerType.Analog, AITriggerGate.None, 0, 0);
			analog.Analog.Source = AIAnalogTriggerSource.CH8;
			Expect.Error(JYDriverExceptionPublic.CannotCall, NewTask(analog, AITerminal.Pseudodifferential).Start);
		}
	}
}
