/*
 * Checks opening boards, adding and removing channels, and the errors raised for invalid channel
 * settings.
 */
using Xunit;

namespace JYUSB61901.Tests
{
	public class TaskSetupTests
	{
		[Fact]
		public void OpensBoardZeroAndRefusesAnAbsentBoard()
		{
			Assert.Empty(new JYUSB61901AITask(0).Channels);
			// The test expects board 3 to be absent, so the constructor must throw rather than
			// return a task.
			Expect.Error(JYDriverExceptionPublic.InitializeFailed, () => new JYUSB61901AITask(3));
		}

		[Fact]
		public void AddsAndRemovesChannels()
		{
			var task = new JYUSB61901AITask(0);
			task.AddChannel(2, -10, 10);
			task.AddChannel(new[] { 5, 7 }, -1, 1);
			task.AddChannel(new[] { 9, 15 }, new[] { -2.0, -0.2 }, new[] { 2.0, 0.2 });
			task.RemoveChannel(7);
			// After channel 7 is removed, the rest keep the order they were added in. Ranges pair
			// with channels by index, so channel 15 gets ±0.2 V.
			Assert.Equal(new[] { 2, 5, 9, 15 }, task.Channels.ConvertAll(c => c.ChannelID));
			Assert.Equal(0.2, task.Channels[3].RangeHigh);

			// The test expects channel -1 to add all channels: 8 pseudodifferential, or 16
			// single-ended once RemoveChannel(-1) has cleared them.
			task.AddChannel(-1, -10, 10, AITerminal.Pseudodifferential);
			Assert.Equal(8, task.Channels.Count);
			task.RemoveChannel(-1);
			task.AddChannel(-1, -10, 10);
			Assert.Equal(16, task.Channels.Count);
		}

		[Fact]
		public void RefusesWrongChannelSettings()
		{
			var task = new JYUSB61901AITask(0);
			// Each call breaks one rule. The checks use a range beyond ±10 V, low above high,
			// channel 16, channel 8 in pseudodifferential mode, an RSE channel beside NRSE channel
			// 0, and removing absent channel 4.
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(0, -10.5, 10));
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(new[] { 0 }, 1, -1));
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(16, -10, 10));
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(new[] { 1, 16 }, new[] { -1.0, -1 }, new[] { 1.0, 1 }));
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(8, -10, 10, AITerminal.Pseudodifferential));
			task.AddChannel(0, -10, 10);
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.AddChannel(1, -10, 10, AITerminal.RSE));
			Expect.Error(JYDriverExceptionPublic.ErrorParam, () => task.RemoveChannel(4));
		}
	}
}
