// Stand-in for the C++ runtime that the native build links the worker against: the std::string type and
// the compiled module's global operator new, operator delete and the string's reset (Tidy). Written from
// the worker's calls alone; unmanaged memory from Marshal does the allocating.
using System;
using System.Runtime.InteropServices;

namespace std {
	// 24 bytes: a 16-byte in-place buffer (or the pointer to a block of its own), the length, the capacity.
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	public unsafe struct @string {
		public fixed byte buffer[16];
		public int size;
		public int capacity;
	}
}

namespace LootRascalsOauthCpp {
internal static unsafe class Module1 {
	internal static void* @new(uint size) {
		return (void*)Marshal.AllocHGlobal((int)size);
	}

	internal static void delete(void* p) {
		if (p != null)
			Marshal.FreeHGlobal((IntPtr)p);
	}

	// Leaves the string empty in its in-place buffer, first freeing the block it owned when it was built.
	internal static void Tidy(std.@string* s, bool built, uint newSize) {
		if (built && s->capacity > 15)
			delete(*(void**)s->buffer);
		s->capacity = 15;
		s->size = (int)newSize;
		s->buffer[newSize] = 0;
	}
}
}
