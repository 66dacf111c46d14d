// Stand-in for the C runtime: operator new (@new) and delete (@delete) over regions mapped below 2 GiB,
// since the module keeps addresses in 32-bit slots; the unwind delete call and _atexit_m.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
	private static readonly Dictionary<uint, Stack<long>> freeBlocks = new Dictionary<uint, Stack<long>>();
	private static long heapNext;
	private static long heapEnd;
	private static long nextRegion = 0x10000000L;

	[DllImport("libc")]
	private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

	internal unsafe static void* @new(uint size)
	{
		// Each block has a 16-byte header holding its rounded size, so @delete can hand it out again.
		uint rounded = (size + 15U) & ~15U;
		lock (Module1.freeBlocks)
		{
			byte* block;
			if (Module1.freeBlocks.TryGetValue(rounded, out Stack<long> free) && free.Count > 0)
			{
				block = (byte*)free.Pop();
			}
			else
			{
				if (Module1.heapNext + rounded + 16 > Module1.heapEnd)
				{
					long length = Math.Max(0x10000000L, rounded + 16L);
					while (Module1.mmap((IntPtr)Module1.nextRegion, (UIntPtr)(ulong)length, 3, 0x100022, -1, IntPtr.Zero) != (IntPtr)Module1.nextRegion)
					{
						// Taken (or not placed where asked): try the next address below 2 GiB.
						Module1.nextRegion += 0x1000000L;
						if (Module1.nextRegion + length > 0x80000000L)
						{
							throw new OutOfMemoryException();
						}
					}
					Module1.heapNext = Module1.nextRegion;
					Module1.heapEnd = Module1.nextRegion + length;
					Module1.nextRegion = Module1.heapEnd;
				}
				block = (byte*)Module1.heapNext + 16;
				Module1.heapNext += rounded + 16;
			}
			*(uint*)(block - 16) = rounded;
			for (uint i = 0; i < rounded; i += 8)
			{
				*(long*)(block + i) = 0L;
			}
			return block;
		}
	}

	internal unsafe static void @delete(void* block)
	{
		if (block == null)
		{
			return;
		}
		lock (Module1.freeBlocks)
		{
			uint rounded = *(uint*)((byte*)block - 16);
			if (!Module1.freeBlocks.TryGetValue(rounded, out Stack<long> free))
			{
				free = Module1.freeBlocks[rounded] = new Stack<long>();
			}
			free.Push((long)block);
		}
	}

	internal unsafe static void ___CxxCallUnwindDelDtor(delegate*<void*, void> pfn, void* block)
	{
		pfn(block);
	}

	internal unsafe static int _atexit_m(delegate*<void> func)
	{
		// Kept as an IntPtr: Mono cannot load a closure with a function-pointer field.
		IntPtr function = (IntPtr)func;
		AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)function)();
		return 0;
	}
}
