/*
 * Checks record mode, where the task writes interleaved 16-bit input codes to Record.FilePath. It
 * also checks GetRecordStatus, which reports the length recorded and whether recording has ended,
 * and GetRecordPreviewData, which gives volts while recording runs. Finite records end by
 * themselves, and infinite ones run until Stop.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace JYUSB61901.Tests
{
	public class RecordTests
	{
		static JYUSB61901AITask NewRecordTask(RecordMode mode, string file)
		{
			var task = new JYUSB61901AITask(0) { Mode = AIMode.Record, SampleRate = 1000 };
			task.AddChannel(new[] { 0, 1 }, -10, 10);
			task.Record.FilePath = Path.Combine(StubInput.Folder, file);
			task.Record.Mode = mode;
			// At 1000 S/s on two channels, 1.5 means at least 1500 scans, which is 1500 * 2 * 2
			// bytes.
			task.Record.Length = 1.5;
			return task;
		}

		[Fact]
		public void FiniteRecordWritesTheInputCodesAndEnds()
		{
			StubInput.Use(StubInput.Ramp(10), StubInput.Ramp(-10));
			var task = NewRecordTask(RecordMode.Finite, "finite.bin");
			task.Start();
			double length, lastLength = 0;
			bool done;
			var grew = false;
			do
			{
				Thread.Sleep(20);
				task.GetRecordStatus(out length, out done);
				// Grew is set only when the length rises between two nonzero readings, so the
				// status must update while recording runs, not only at its end.
				grew |= length > lastLength && lastLength > 0;
				lastLength = length;
			} while (!done);
			Assert.True(grew);
			Assert.True(length >= 1.5);
			Assert.True(task.WaitUntilDone(1000));
			// The file is closed just after recordDone is set.
			Thread.Sleep(100);
			var bytes = File.ReadAllBytes(task.Record.FilePath);
			Assert.True(bytes.Length >= 1500 * 2 * 2);
			for (var i = 0; i < bytes.Length / 2; i++)
				Assert.Equal(StubInput.Code(i / 2) * (i % 2 == 0 ? 1 : -1), BitConverter.ToInt16(bytes, i * 2));
			var next = NewRecordTask(RecordMode.Finite, "next.bin");
			next.Start();
			next.Stop();
		}

		[Fact]
		public void InfiniteRecordPreviewsUntilStop()
		{
			StubInput.Use(new[] { 1.0, 2, 3, 4 }, new[] { -1.0, -2, -3, -4 });
			var task = NewRecordTask(RecordMode.Infinite, "infinite.bin");
			// The file is filled with older, longer content first, so the exact size check below
			// shows that content does not remain.
			File.WriteAllBytes(task.Record.FilePath, new byte[100000]);
			var wrongColumns = new double[10, 3];
			Expect.Error(JYDriverExceptionPublic.UserBufferError, () => task.GetRecordPreviewData(ref wrongColumns, 10, 100));
			task.Start();
			try
			{
				var scans = new double[100, 2];
				var flat = new double[100];
				task.GetRecordPreviewData(ref scans);
				task.GetRecordPreviewData(ref flat, 50, 1000);
				for (var i = 0; i < 100; i++)
				{
					// Channel 0 cycles through 1 to 4; if scans[0, 0] is 3, then i = 2 expects (3
					// + 1) % 4 + 1 = 1.
					Assert.Equal((scans[0, 0] + i - 1) % 4 + 1, scans[i, 0], 3);
					Assert.Equal(-scans[i, 1], scans[i, 0], 3);
				}
				for (var i = 0; i < 50; i++)
					Assert.Equal(-flat[i * 2 + 1], flat[i * 2], 3);
				Thread.Sleep(300);
			}
			finally
			{
				task.Stop();
			}
			double length;
			bool done;
			task.GetRecordStatus(out length, out done);
			Assert.True(done);
			var bytes = File.ReadAllBytes(task.Record.FilePath);
			Assert.Equal(length * 1000 * 2 * 2, bytes.Length, 0);
			for (var i = 0; i < bytes.Length / 2; i++)
				Assert.Equal(Math.Round((i / 2 % 4 + 1) * 3276.8) * (i % 2 == 0 ? 1 : -1), BitConverter.ToInt16(bytes, i * 2));
			var after = new double[10, 2];
			Expect.Error(JYDriverExceptionPublic.CannotCall, () => task.GetRecordPreviewData(ref after));
		}

		[Fact]
		public void FiniteRecordStoppedLessThanAValueShortEnds()
		{
			StubInput.Use();
			var task = NewRecordTask(RecordMode.Finite, "short.bin");
			task.AddChannel(2, -10, 10);
			// Half a value more than the first record block of 256 values.
			task.Record.Length = 256.5 / 3 / 1000;
			task.Start();
			double length;
			bool done;
			do
			{
				Thread.Sleep(5);
				task.GetRecordStatus(out length, out done);
			} while (length == 0);
			task.Stop();
			task.GetRecordStatus(out length, out done);
			Assert.True(done);
			Assert.True(length >= task.Record.Length);
		}

		[Fact]
		public void StatusAndPreviewNeedRecordMode()
		{
			var task = new JYUSB61901AITask(0);
			task.AddChannel(0, -10, 10);
			var buf = new double[10];
			double length;
			bool done;
			// A task not in record mode rejects both calls with CannotCall.
			Expect.Error(JYDriverExceptionPublic.CannotCall, () => task.GetRecordStatus(out length, out done));
			Expect.Error(JYDriverExceptionPublic.CannotCall, () => task.GetRecordPreviewData(ref buf));
		}
	}
}
