/*
 * Blocks the caller until the condition delegate returns true or another thread calls Set, polling
 * the condition every 10 ms under a private lock; EnqueueWait also places the event in a shared
 * queue while it waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace JYUSB61901
{
	/// <summary>
	/// 等待某一条件成立的事件：条件成立或被Set时等待结束
	/// </summary>
	public class WaitEvent
	{
		//等待期间检查条件的间隔（ms）
		const int PollInterval = 10;
		readonly object _lock = new object();

		/// <summary>
		/// 构造等待事件
		/// </summary>
		/// <param name="condition">等待的条件</param>
		public WaitEvent(Func<bool> condition)
		{
			ConditionHandler = condition;
		}

		/// <summary>
		/// 等待的条件
		/// </summary>
		public Func<bool> ConditionHandler { get; }

		/// <summary>
		/// 是否仍在等待，ActivateWaitEvents丢弃不再等待的事件
		/// </summary>
		public bool IsEnabled { get; set; }

		/// <summary>
		/// 结束当前的等待
		/// </summary>
		public void Set()
		{
			// A pulse is not remembered, so Set only wakes a thread already inside Monitor.Wait,
			// and a Set that comes before Wait has no effect.
			lock (_lock)
				Monitor.PulseAll(_lock);
		}

		/// <summary>
		/// 等待条件成立或被Set
		/// </summary>
		/// <param name="timeoutMs">超时时间（ms），-1为不超时</param>
		/// <returns>true：条件成立或被Set；false：超时</returns>
		public bool Wait(int timeoutMs)
		{
			var watch = Stopwatch.StartNew();
			lock (_lock)
			{
				while (!ConditionHandler())
				{
					// With timeoutMs 25 and 20 ms elapsed, left is 5, so the next sleep is 5 ms; a
					// negative timeout keeps left at 10 and never expires.
					var left = timeoutMs < 0 ? PollInterval : timeoutMs - watch.ElapsedMilliseconds;
					if (left <= 0)
						return false;
					if (Monitor.Wait(_lock, (int)Math.Min(left, PollInterval)))
						return true;
				}
			}
			return true;
		}

		/// <summary>
		/// 条件已成立时立即返回，否则加入队列等待ActivateWaitEvents激活
		/// </summary>
		/// <param name="queue">等待事件队列</param>
		/// <param name="timeoutMs">超时时间（ms），-1为不超时</param>
		/// <returns>true：条件成立或被Set；false：超时</returns>
		public bool EnqueueWait(Queue<WaitEvent> queue, int timeoutMs)
		{
			if (ConditionHandler())
				return true;
			IsEnabled = true;
			lock (queue)
				queue.Enqueue(this);
			var done = Wait(timeoutMs);
			IsEnabled = false;
			return done;
		}
	}
}
