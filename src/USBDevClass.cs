/*
 * Runs USB monitoring on its own thread. Load maps two four-byte named shared sections and starts
 * a message loop. That loop calls SendAlert on each two-second timer tick and
 * CheckForGameDeviceThd on each device-change message. Scans report through m_szEventID and
 * m_EventType, which are assigned before each USBEvent.ProcessEvent call. UnLoad does nothing
 * until Load has run; it then ends the loop and closes both sections.
 */
using System;
using System.Threading;

namespace UDMService
{
	internal partial class USBDevClass
	{
		public unsafe void Load()
		{
			USBClassRef = this;
			m_bUnload = false;
			// PAGE_READWRITE, FILE_MAP_ALL_ACCESS
			m_hMemMap = Module1.CreateFileMappingW((void*)-1, null, 4u, 0u, 4u, "UDMMemMap");
			m_lpvMemMap = Module1.MapViewOfFile(m_hMemMap, 983071u, 0u, 0u, 4u);
			m_hMemWnd = Module1.CreateFileMappingW((void*)-1, null, 4u, 0u, 4u, "UDMMemWnd");
			m_lpvWndMap = Module1.MapViewOfFile(m_hMemWnd, 983071u, 0u, 0u, 4u);
			m_MsgThread = new Thread(new ThreadStart(MessageLoop));
			m_MsgThread.Start();
			m_bMonitoring = true;
		}

		private unsafe void MessageLoop()
		{
			MSG msg;
			// Created on the loop thread because Windows delivers a window's messages only to the
			// thread that created it.
			m_EventHwnd = Module1.CreateWindowExW(0u, "STATIC", "UDMService", 0u, 0, 0, 0, 0, null, null, null, null);
			Module1.SetTimer(m_EventHwnd, 1025u, 2000u, 0);
			while (Module1.GetMessageW(&msg, m_EventHwnd, 0u, 0u) != 0)
			{
				// WM_TIMER
				if (msg.message == 275u)
				{
					SendAlert();
				}
				// WM_DEVICECHANGE
				else if (msg.message == 537u)
				{
					CheckForGameDeviceThd();
				}
			}
		}

		public unsafe uint GetPolicySettings()
		{
			// Reads the first four bytes of the UDMMemMap view as the mask and keeps a copy in
			// m_dwBlockMask.
			m_dwBlockMask = *(uint*)m_lpvMemMap;
			return m_dwBlockMask;
		}

		private static unsafe string[] GetDeviceIDs(string enumerator)
		{
			char* buffer = stackalloc char[4096];
			// CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT
			Module1.CM_Get_Device_ID_ListW(enumerator, buffer, 4096u, 257u);
			// Dropping empty entries removes the NUL separators and the padding after the list, so
			// a buffer holding "A\0B\0\0" followed by zeros yields two IDs.
			return new string(buffer, 0, 4096).Split('\0', StringSplitOptions.RemoveEmptyEntries);
		}

		private void ScanUSBDevices()
		{
			m_szEventID = string.Join(";", GetDeviceIDs("USB"));
			// DBT_DEVNODES_CHANGED
			m_EventType = 7u;
			USBEvent.ProcessEvent();
		}

		private void CheckForGameDevice()
		{
			// &IG_ marks an XInput game controller.
			string szID = Array.Find(GetDeviceIDs("HID"), id => id.Contains("&IG_"));
			// Only the first matching ID is reported; when none matches, ProcessEvent is not
			// called.
			if (szID != null)
			{
				m_szEventID = szID;
				// DBT_DEVICEARRIVAL
				m_EventType = 32768u;
				USBEvent.ProcessEvent();
			}
		}

		public unsafe void UnLoad()
		{
			// The flag makes a call before Load, or a second call, do nothing.
			if (m_bMonitoring)
			{
				m_bMonitoring = false;
				m_bUnload = true;
				Module1.KillTimer(m_EventHwnd, 1025u);
				// WM_QUIT
				Module1.PostMessageW(m_EventHwnd, 18u, 0u, 0);
				// The loop thread is joined before the handles close, so it has ended by then.
				m_MsgThread.Join();
				// Wakes the event thread so that it ends.
				USBEvent.ProcessEvent();
				Module1.CloseHandle(m_hMemMap);
				Module1.CloseHandle(m_hMemWnd);
			}
		}
	}
}
