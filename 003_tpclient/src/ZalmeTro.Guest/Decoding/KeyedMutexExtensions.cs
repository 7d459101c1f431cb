using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace ZalmeTro.Guest.Decoding
{
    /// <summary>
    /// Vortice's <see cref="IDXGIKeyedMutex.AcquireSync"/> throws only on failure codes, so a zero-timeout
    /// acquire that returns WAIT_TIMEOUT or WAIT_ABANDONED looks like success. This tells them apart.
    /// </summary>
    public static class KeyedMutexExtensions
    {
        private const int AcquireSyncVtableSlot = 8;

        /// <summary>
        /// Acquires the keyed mutex; true only when it is now held (S_OK), throws on a failure code.
        /// </summary>
        public static unsafe bool TryAcquireSync(this IDXGIKeyedMutex mutex, ulong key, int milliseconds)
        {
            var acquireSync = (delegate* unmanaged[Stdcall]<nint, ulong, int, int>)(*(void***)mutex.NativePointer)[AcquireSyncVtableSlot];
            int result = acquireSync(mutex.NativePointer, key, milliseconds);
            Marshal.ThrowExceptionForHR(result);
            return result == 0;
        }
    }
}
