/*
 * Imports DwmSetWindowAttribute from dwmapi so managed code can set desktop window manager
 * attributes.
 */
using System;
using System.Runtime.InteropServices;

namespace IconDoctor.Native;

internal static class NativeMethods
{
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
