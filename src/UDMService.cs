/*
 * Watches a shared-memory event word and passes USB events to subscribers on a background thread.
 * USBDevClass.SendAlert reads and clears a uint in the mapped view m_lpvWndMap. When that value is
 * non-zero, it stores it in the static m_EventType and calls USBEvent.ProcessEvent, which signals
 * the static h_WaitEvent handle. USBEvent.WaitForEventThd must run first, because it creates that
 * event and starts the thread that raises FireEvent with m_EventType and m_szEventID after each
 * signal.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using ISBNHUBaseProvider;

namespace UDMService
{
	internal partial class USBDevClass : IUSBManagement, IDisposable
	{
		/// <summary>
		/// Read by the WaitForEvent loop only after a wake-up, so setting it stops that thread only
		/// once the event is signalled again.
		/// </summary>
		public static bool m_bUnload;

		public static uint m_EventType;

		public static string m_szEventID;

		public static unsafe void* h_WaitUnloadEvent;

		public static USBDevClass USBClassRef;

		public uint m_dwBlockMask;

		private bool m_bMonitoring;

		private int m_iOnlyInstance = 1;

		private bool m_bRemoveDriver;

		public unsafe void* m_hMemMap;

		public unsafe void* m_lpvMemMap;

		public unsafe void* m_hMemWnd;

		public unsafe void* m_lpvWndMap;

		private unsafe HWND__* m_EventHwnd;

		private Thread m_MsgThread;

		public unsafe USBDevClass()
		{
			m_hMemMap = null;
			m_lpvMemMap = null;
			m_hMemWnd = null;
			m_lpvWndMap = null;

		}

		private void ReleaseResources()
		{
			UnLoad();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsProviderAvailable()
		{
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool IsUSBMonitorConfigured()
		{
			bool configured;
			// Only the exact value 65535 counts as configured; any other policy value, including
			// 0, gives false.
			if (GetPolicySettings() == 65535u)
			{
				configured = true;
			}
			else
			{
				configured = false;
			}
			return configured;
		}

		public void ScanUSBDevicesThd()
		{
			Thread thread = new Thread(new ThreadStart(ScanUSBDevices));
			thread.Name = "ScanUSBDevices";
			thread.Start();
		}

		public unsafe void SendAlert()
		{
			// Timer 1025 is stopped during the read and dispatch and restarted at the end, so the
			// next tick comes 2000 ms after this call finishes.
			Module1.KillTimer(m_EventHwnd, 1025u);

			// Reading and then zeroing the word consumes the event, so the same value is not sent
			// again on the next call; zero means nothing is pending.
			uint generic_eventtype = *(uint*)m_lpvWndMap;
			*(int*)m_lpvWndMap = 0;

			if (generic_eventtype != 0)
			{
				m_EventType = generic_eventtype;
				USBEvent.ProcessEvent();
				Module1.PostMessageW((HWND__*)65535, 537u, 7u, 0);
			}
			
			Module1.SetTimer(m_EventHwnd, 1025u, 2000u, 0);
			return;
		}

		private void CheckForGameDeviceThd()
		{
			Thread thread = new Thread(new ThreadStart(CheckForGameDevice));
			thread.Name = "CheckForGameDeviceThd";
			thread.Start();
		}

		private static void DisplayMessage(string msg)
		{
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
	public class USBEvent : IDisposable
	{
		public delegate void USBEventNotification(USBEvent m, uint e, string szID);

		public event USBEventNotification FireEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				fireEventHandlers = (USBEventNotification)Delegate.Combine(fireEventHandlers, value);
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				fireEventHandlers = (USBEventNotification)Delegate.Remove(fireEventHandlers, value);
			}
		}

		private USBEventNotification fireEventHandlers;

		private static Thread EventThd;

		private static unsafe void* h_WaitEvent;

		[SpecialName]
		protected void raise_FireEvent(USBEvent m, uint e, string szID)
		{
			// The local copy keeps a concurrent remove from clearing the delegate between the null
			// check and the call.
			USBEventNotification handlers = fireEventHandlers;
			if (handlers != null)
			{
				handlers(m, e, szID);
			}
		}

		public unsafe USBEvent()
		{
			h_WaitEvent = null;
		}

		private unsafe void CloseWaitEvent()
		{
			// h_WaitEvent is static, so closing it here affects every USBEvent instance, and each
			// constructor resets it to null; so does a close, so that it is not closed twice.
			if (h_WaitEvent != null)
			{
				Module1.CloseHandle(h_WaitEvent);
				h_WaitEvent = null;
			}
		}
		
		public static unsafe void ProcessEvent()
		{
			Module1.SetEvent(h_WaitEvent);
			return;
		}

		public unsafe void WaitForEventThd()
		{
			// The event is auto-reset and starts unsignalled, so each wait consumes one signal,
			// and several SetEvent calls made before a wait collapse into one FireEvent.
			h_WaitEvent = Module1.CreateEventW(null, 0, 0, null);
			EventThd = new Thread(new ThreadStart(WaitForEvent));
			EventThd.Name = "WaitForEvent";
			EventThd.Start();
		}

		private unsafe void WaitForEvent()
		{
			while (Module1.WaitForSingleObject(h_WaitEvent, uint.MaxValue) == 0 && !USBDevClass.m_bUnload)
			{
				raise_FireEvent(this, USBDevClass.m_EventType, USBDevClass.m_szEventID);
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				CloseWaitEvent();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
