/*
 * Declares P/Invoke bindings to NativeScrollSmoother.dll for setting smoothing parameters, queuing
 * wheel-scroll events for a window, and starting or stopping smoothing. All of the work happens in
 * the native code.
 */
using System;
using System.Runtime.InteropServices;

namespace PririNix
{
    public static class NativeScrollSmoother
    {
        /// <summary>
        /// The values pass through unchecked. Cdecl must match how the native functions are
        /// exported, or the stack is unbalanced in 32-bit processes.
        /// </summary>
        [DllImport("NativeScrollSmoother.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetSmoothingParameters(
            int steps,
            int delay,
            double multiplier,
            double acceleration,
            double inertia);

        [DllImport("NativeScrollSmoother.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PushScrollEvent(
            int delta,       // Wheel scroll delta
            IntPtr hwnd,     // Window handle
            int x,           // Cursor X position
            int y);          // Cursor Y position

        /// <summary>
        /// The DLL loads on the first call to any of these methods. If it cannot be found, that
        /// call throws DllNotFoundException.
        /// </summary>
        [DllImport("NativeScrollSmoother.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartSmoothScroll();

        [DllImport("NativeScrollSmoother.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopSmoothScroll();
    }
}
