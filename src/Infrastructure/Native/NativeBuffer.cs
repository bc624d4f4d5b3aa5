/*
 * Holds unmanaged UTF-16 character memory and overwrites it with zeros before handing it to a
 * release delegate. FromChars allocates with AllocHGlobal, copies the chars and adds a terminator.
 * TakeOwnership wraps a pointer from elsewhere together with the caller's release function.
 */
using System;
using System.Runtime.InteropServices;

namespace LanShareAssistant.Infrastructure.Native
{
    internal sealed class NativeBuffer : IDisposable
    {
        private readonly Action<IntPtr> release;

        public IntPtr Pointer { get; private set; }
        public Int32 CharacterCount { get; private set; }

        private NativeBuffer(IntPtr pointer, Int32 count, Action<IntPtr> release)
        {
            Pointer = pointer;
            CharacterCount = count;
            this.release = release;
        }

        public static NativeBuffer FromChars(Char[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // Two bytes per UTF-16 char plus two for the terminator; 5 chars take 12 bytes.
            var pointer = Marshal.AllocHGlobal((value.Length + 1) * 2);
            for (var index = 0; index < value.Length; index++)
            {
                Marshal.WriteInt16(pointer, index * 2, value[index]);
            }
            Marshal.WriteInt16(pointer, value.Length * 2, 0);
            // CharacterCount includes the terminator, so Dispose wipes all 12 bytes in the example
            // above.
            return new NativeBuffer(pointer, value.Length + 1, Marshal.FreeHGlobal);
        }

        /// <summary>
        /// characterCount is the number of 2-byte units that Dispose zeroes. With 0, nothing is
        /// wiped but the pointer is still released.
        /// </summary>
        internal static NativeBuffer TakeOwnership(IntPtr pointer, Int32 characterCount, Action<IntPtr> release)
        {
            if (pointer == IntPtr.Zero)
            {
                throw new ArgumentException("Pointer is required.", "pointer");
            }
            if (characterCount < 0)
            {
                throw new ArgumentOutOfRangeException("characterCount");
            }
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            return new NativeBuffer(pointer, characterCount, release);
        }

        public void Dispose()
        {
            if (Pointer == IntPtr.Zero)
            {
                return;
            }
            var current = Pointer;
            for (var index = 0; index < CharacterCount; index++)
            {
                Marshal.WriteInt16(current, index * 2, 0);
            }
            // Pointer is cleared before release runs, so a second Dispose returns early even if
            // release throws, and the memory is never released twice.
            Pointer = IntPtr.Zero;
            release(current);
        }
    }
}
