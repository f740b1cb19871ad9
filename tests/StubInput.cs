/*
 * Provides test helpers. One writes per-channel input voltages to a per-run temp folder and points
 * USB61901_STUB_INPUT at that file. One builds a sawtooth whose codes tests can recompute.
 * Expect.Error checks a driver error code. Parallel test runs are turned off because the variable
 * and the file are shared by the whole process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JYUSB61901.Tests
{
	/// <summary>
	/// 为卡的替身写输入电压文件（一行一个通道）并通过USB61901_STUB_INPUT指向它
	/// </summary>
	static class StubInput
	{
		/// <summary>
		/// 测试用的临时目录
		/// </summary>
		public static readonly string Folder = Directory.CreateDirectory(
			Path.Combine(Path.GetTempPath(), "jyusb61901-tests-" + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>
		/// 使用给定的各通道电压
		/// </summary>
		public static void Use(params double[][] channels)
		{
			var path = Path.Combine(Folder, "input.txt");
			// Each array becomes one line of space-separated values. Round-trip "R" formatting
			// with the invariant culture keeps every double exact and writes '.' as the decimal
			// point whatever the locale.
			File.WriteAllLines(path, channels.Select(c =>
				string.Join(" ", c.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
			// Every call rewrites the same input.txt, so each test's voltages replace the previous
			// test's.
			Environment.SetEnvironmentVariable("USB61901_STUB_INPUT", path);
		}

		/// <summary>
		/// 码值为Code(k)的锯齿波电压，fullScale为量程（V）
		/// </summary>
		public static double[] Ramp(double fullScale) =>
			Enumerable.Range(0, RampLength).Select(k => Code(k) * fullScale / 32768).ToArray();

		/// <summary>
		/// 锯齿波的周期（扫描数）
		/// </summary>
		public const int RampLength = 32768;

		/// <summary>
		/// 锯齿波第k次扫描的码值
		/// </summary>
		public static short Code(long k) => (short)(k % RampLength - RampLength / 2);
	}

	/// <summary>
	/// 断言action抛出错误码为code的JYDriverException
	/// </summary>
	static class Expect
	{
		public static void Error(JYDriverExceptionPublic code, Action action)
		{
			// Assert.Throws accepts exactly JYDriverException, not a subclass. The error code is
			// compared as the enum's integer, e.g. -3 for ErrorParam.
			Assert.Equal((int)code, Assert.Throws<JYDriverException>(action).ErrorCode);
		}
	}
}
