/*
 * Thin wrappers over the unmanaged heap: Alloc returns a Marshal.AllocHGlobal block as a raw
 * pointer, Copy moves count bytes, and Free expects a pointer from Alloc.
 */
using System;
using System.Runtime.InteropServices;

namespace xView3D_Interface
{
    // Unmanaged memory blocks for the frame store
    public static unsafe class Memory
    {
        public static void* Alloc(int size)
        {
            return Marshal.AllocHGlobal(size).ToPointer();
        }

        public static void Copy(void* source, void* destination, int count)
        {
            Buffer.MemoryCopy(source, destination, count, count);
        }

        public static void Free(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }
    }
}
