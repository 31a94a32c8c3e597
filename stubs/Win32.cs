// A stand-in for the Windows API (user32, kernel32, cfgmgr32); it is not Windows.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

public struct HWND__
{
}

public struct MSG
{
	public uint message;
}

internal static unsafe class Module1
{
	private static readonly BlockingCollection<uint> queue = new BlockingCollection<uint>();

	private static readonly ConcurrentDictionary<ulong, Timer> timers = new ConcurrentDictionary<ulong, Timer>();

	private static long windows;

	// A handle is a GCHandle of the .NET object.
	private static void* Handle(object target)
	{
		return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(target));
	}

	private static T Target<T>(void* h)
	{
		return (T)GCHandle.FromIntPtr((IntPtr)h).Target;
	}

	public static void* CreateEventW(void* attributes, int manualReset, int initialState, string name)
	{
		return Handle(new AutoResetEvent(initialState != 0));
	}

	public static int SetEvent(void* h)
	{
		if (h == null)
		{
			return 0;
		}
		Target<AutoResetEvent>(h).Set();
		return 1;
	}

	public static uint WaitForSingleObject(void* h, uint ms)
	{
		// WAIT_OBJECT_0 or WAIT_TIMEOUT; INFINITE waits for ever
		return Target<AutoResetEvent>(h).WaitOne(ms == uint.MaxValue ? -1 : (int)ms) ? 0u : 258u;
	}

	public static int CloseHandle(void* h)
	{
		GCHandle handle = GCHandle.FromIntPtr((IntPtr)h);
		((IDisposable)handle.Target).Dispose();
		handle.Free();
		return 1;
	}

	public static void* CreateFileMappingW(void* file, void* attributes, uint protect, uint sizeHigh, uint sizeLow, string name)
	{
		// Backs the section with a file in the temp folder, unlike Windows, which uses the paging
		// file when given an invalid file handle.
		return Handle(MemoryMappedFile.CreateFromFile(Path.GetTempPath() + name, FileMode.OpenOrCreate, null, sizeLow));
	}

	public static void* MapViewOfFile(void* h, uint access, uint offsetHigh, uint offsetLow, ulong bytes)
	{
		MemoryMappedViewAccessor view = Target<MemoryMappedFile>(h).CreateViewAccessor(offsetLow, (long)bytes);
		byte* pointer = null;
		view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
		return pointer + view.PointerOffset;
	}

	public static HWND__* CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, HWND__* parent, void* menu, void* instance, void* param)
	{
		return (HWND__*)Interlocked.Increment(ref windows);
	}

	/// <summary>
	/// Ignores the window and filter arguments and takes any message from one shared queue, unlike
	/// Windows.
	/// </summary>
	public static int GetMessageW(MSG* msg, HWND__* hwnd, uint filterMin, uint filterMax)
	{
		msg->message = queue.Take();
		// WM_QUIT
		return msg->message == 18u ? 0 : 1;
	}

	public static int PostMessageW(HWND__* hwnd, uint message, ulong wParam, long lParam)
	{
		queue.Add(message);
		return 1;
	}

	public static ulong SetTimer(HWND__* hwnd, ulong id, uint ms, int timerFunc)
	{
		// WM_TIMER every ms
		timers[id] = new Timer(state => queue.Add(275u), null, ms, ms);
		return id;
	}

	public static int KillTimer(HWND__* hwnd, ulong id)
	{
		if (timers.TryRemove(id, out Timer timer))
		{
			timer.Dispose();
		}
		return 1;
	}

	public static uint CM_Get_Device_ID_ListW(string filter, char* buffer, uint length, uint flags)
	{
		string path = Path.GetTempPath() + "UDMDevices";
		string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
		// Reads IDs from a temp file rather than from devices, and ignores flags.
		string list = string.Join("\0", lines.Where(line => line.StartsWith(filter + "\\"))) + "\0\0";
		list.AsSpan().CopyTo(new Span<char>(buffer, (int)length));
		return 0u;
	}
}
