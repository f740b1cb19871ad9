using System;

namespace JYUSB61901
{
	/// <summary>
	/// 线程安全的循环缓冲区：一个线程入队的同时另一个线程可以出队
	/// </summary>
	/// <typeparam name="T">元素类型</typeparam>
	public class CircularBuffer<T>
	{
		const int DefaultSize = 1024;
		readonly T[] _buffer;
		readonly object _lock = new object();
		//最早元素的位置
		int _head;
		int _count;

		/// <summary>
		/// 构造默认大小的循环缓冲区
		/// </summary>
		public CircularBuffer() : this(DefaultSize)
		{
		}

		/// <summary>
		/// 构造指定大小的循环缓冲区
		/// </summary>
		/// <param name="size">容量（元素个数）</param>
		public CircularBuffer(int size)
		{
			_buffer = new T[size];
		}

		/// <summary>
		/// 容量（元素个数）
		/// </summary>
		public int BufferSize => _buffer.Length;

		/// <summary>
		/// 已存元素个数
		/// </summary>
		public int NumOfElement {
			get { lock (_lock) return _count; }
		}

		/// <summary>
		/// 剩余空间（元素个数）
		/// </summary>
		public int CurrentCapacity => BufferSize - NumOfElement;

		/// <summary>
		/// 将data全部放到队尾
		/// </summary>
		/// <param name="data">数据</param>
		public void Enqueue(T[] data)
		{
			Enqueue(data, data.Length);
		}

		/// <summary>
		/// 将data的前count个元素放到队尾
		/// </summary>
		/// <param name="data">数据</param>
		/// <param name="count">个数</param>
		/// <exception cref="InvalidOperationException">剩余空间不足</exception>
		public void Enqueue(T[] data, int count)
		{
			lock (_lock)
			{
				if (count > BufferSize - _count)
					throw new InvalidOperationException("Circular buffer has no room for the data.");
				var tail = (_head + _count) % BufferSize;
				var first = Math.Min(count, BufferSize - tail);
				Array.Copy(data, 0, _buffer, tail, first);
				Array.Copy(data, first, _buffer, 0, count - first);
				_count += count;
			}
		}

		/// <summary>
		/// 取出最早的count个元素放到buf的开头
		/// </summary>
		/// <param name="buf">目标数组</param>
		/// <param name="count">个数，多于已存个数时取出全部</param>
		public void Dequeue(ref T[] buf, int count)
		{
			lock (_lock)
			{
				count = Math.Min(count, _count);
				var first = Math.Min(count, BufferSize - _head);
				Array.Copy(_buffer, _head, buf, 0, first);
				Array.Copy(_buffer, 0, buf, first, count - first);
				Remove(count);
			}
		}

		/// <summary>
		/// 取出最早的count个元素，按行依次放到buf中（一行为一次扫描，一列为一个通道）
		/// </summary>
		/// <param name="buf">目标数组</param>
		/// <param name="count">个数，多于已存个数时取出全部</param>
		public void Dequeue(ref T[,] buf, int count)
		{
			lock (_lock)
			{
				count = Math.Min(count, _count);
				var columns = buf.GetLength(1);
				for (var i = 0; i < count; i++)
					buf[i / columns, i % columns] = _buffer[(_head + i) % BufferSize];
				Remove(count);
			}
		}

		void Remove(int count)
		{
			_head = (_head + count) % BufferSize;
			_count -= count;
		}
	}
}
