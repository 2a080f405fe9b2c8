/*
 * The Win32 calls behind two-monitor mode, all from user32 through their W entry points. Monitors
 * lists the displays Windows reports, with the main one flagged. GameWindow finds this process's
 * visible top-level window. GetStyle and GetRect read the window's style and rect so that Restore
 * can put them back later, and Cover makes the window borderless and places it over a rect. The
 * enumeration callbacks are held in locals that stay alive until the calls return. Callers check
 * IsWindows first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SplitScreenPlus;

// Monitor and window calls for two-monitor mode.
internal static class Native
{
	internal static bool IsWindows => Application.platform == RuntimePlatform.WindowsPlayer
		|| Application.platform == RuntimePlatform.WindowsEditor;

	[StructLayout(LayoutKind.Sequential)]
	internal struct RECT
	{
		public int Left, Top, Right, Bottom;
		public int W => Right - Left;
		public int H => Bottom - Top;
	}

	internal class Monitor
	{
		public RECT Rect;
		public bool Primary;
	}

	// The monitors in the order Windows lists them.
	internal static List<Monitor> Monitors()
	{
		var list = new List<Monitor>();
		MonitorEnumProc proc = (mon, hdc, clip, data) =>
		{
			var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
			if (GetMonitorInfoW(mon, ref info))
				list.Add(new Monitor { Rect = info.rcMonitor, Primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0 });
			return true;
		};
		EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
		GC.KeepAlive(proc);
		return list;
	}

	// The first visible top-level window of this process, or IntPtr.Zero when there is none.
	internal static IntPtr GameWindow()
	{
		uint me;
		using (var p = System.Diagnostics.Process.GetCurrentProcess()) me = (uint)p.Id;
		var found = IntPtr.Zero;
		WindowEnumProc proc = (hwnd, data) =>
		{
			if (GetWindowThreadProcessId(hwnd, out var pid) == 0 || pid != me || !IsWindowVisible(hwnd)) return true;
			found = hwnd;
			// Returning false ends the enumeration.
			return false;
		};
		EnumWindows(proc, IntPtr.Zero);
		GC.KeepAlive(proc);
		return found;
	}

	internal static long GetStyle(IntPtr hwnd) => (long)GetWindowLongPtrW(hwnd, GWL_STYLE);

	internal static RECT GetRect(IntPtr hwnd)
	{
		GetWindowRect(hwnd, out var r);
		return r;
	}

	// Drops the caption, borders and window buttons, then puts the window over r.
	internal static void Cover(IntPtr hwnd, RECT r)
	{
		SetWindowLongPtrW(hwnd, GWL_STYLE, new IntPtr((GetStyle(hwnd) & ~WS_FRAME) | WS_POPUP | WS_VISIBLE));
		SetWindowPos(hwnd, IntPtr.Zero, r.Left, r.Top, r.W, r.H, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
	}

	// Puts back a style and rect read earlier by GetStyle and GetRect.
	internal static void Restore(IntPtr hwnd, long style, RECT r)
	{
		SetWindowLongPtrW(hwnd, GWL_STYLE, new IntPtr(style));
		SetWindowPos(hwnd, IntPtr.Zero, r.Left, r.Top, r.W, r.H, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
	}

	private const int GWL_STYLE = -16;
	private const uint MONITORINFOF_PRIMARY = 1, SWP_FRAMECHANGED = 0x20, SWP_SHOWWINDOW = 0x40;
	// WS_FRAME is WS_OVERLAPPEDWINDOW: caption (border + dialog frame), system menu, sizing frame,
	// minimize and maximize boxes.
	private const long WS_FRAME = 0x00CF0000, WS_POPUP = 0x80000000, WS_VISIBLE = 0x10000000;

	[StructLayout(LayoutKind.Sequential)]
	private struct MONITORINFO
	{
		public int cbSize;
		public RECT rcMonitor, rcWork;
		public uint dwFlags;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr clip, IntPtr data);
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate bool WindowEnumProc(IntPtr hwnd, IntPtr data);

	[DllImport("user32", ExactSpelling = true)]
	private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
	[DllImport("user32", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFO info);
	[DllImport("user32", ExactSpelling = true)]
	private static extern bool EnumWindows(WindowEnumProc proc, IntPtr data);
	[DllImport("user32", ExactSpelling = true)]
	private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
	[DllImport("user32", ExactSpelling = true)]
	private static extern bool IsWindowVisible(IntPtr hwnd);
	[DllImport("user32", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
	[DllImport("user32", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern IntPtr SetWindowLongPtrW(IntPtr hwnd, int index, IntPtr value);
	[DllImport("user32", ExactSpelling = true)]
	private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
	[DllImport("user32", ExactSpelling = true)]
	private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
