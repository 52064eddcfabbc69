using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

using FSEventsApp.Library.Native;
using FSEventsApp.Library.Extensions;

namespace FSEventsApp.Library
{
	/// <summary>
	/// Connects to the filter's communication port and raises one event per received message,
	/// on the reading thread and in the order the messages are read.
	/// </summary>
	public class FilterDriver
	{

		public delegate void FilterDriverMessageReceivedEvent(FilterDriverMessage msg);
		public event FilterDriverMessageReceivedEvent OnFilterDriverMessageReceived;

		private static String PORT_NAME = @"\MacDriveFSEventsCommunicationPort";
		private static UInt32 ReceiveBufferSize = 4096;

		private SafeFileHandle communicationHandle;
		/// <summary>
		/// Raises each report on the reading thread, so a message is handled before the next one
		/// is read.
		/// </summary>
		private SynchronousProgress<FilterDriverMessage> Progress = new SynchronousProgress<FilterDriverMessage>();
		private Boolean listening = false;


		public void Connect()
		{
			// The result is not checked. A failed connect leaves an invalid handle, and
			// StartListening returns early on it.
			FilterCommunication.FilterConnectCommunicationPort(PORT_NAME, 0, IntPtr.Zero, 0, IntPtr.Zero, out communicationHandle);
			StartListening();
		}


		public void Disconnect()
		{
			StopListening();
			FilterCommunication.CloseHandle(communicationHandle);
		}


		private void StartListening()
		{
			if (communicationHandle.IsClosed || communicationHandle.IsInvalid)
			{
				return;
			}

			listening = true;
			Progress.ProgressChanged += OnMessageReceived;

			byte[] receiveBuffer = new byte[ReceiveBufferSize];

			// A single background reader. FilterGetMessage blocks, so clearing the listening flag
			// alone does not end the loop; closing the handle makes the call fail and the catch
			// breaks out.
			Task.Run(() =>
			{
				while (listening)
				{
					try
					{
						ReadNextMessage(receiveBuffer, ReceiveBufferSize, Progress);
						Array.Clear(receiveBuffer, 0, (int)ReceiveBufferSize);
					}
					catch (Exception)
					{
						break;
					}
				}
			});
		}


		private void StopListening()
		{
			listening = false;
			Progress.ProgressChanged -= OnMessageReceived;
		}


		private void ReadNextMessage(byte[] buffer, UInt32 bufferSize, IProgress<FilterDriverMessage> progress)
		{
			// Pinned so the native call can write into the array without the GC moving it.
			GCHandle pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);

			try
			{
				UInt32 hr = FilterCommunication.FilterGetMessage(communicationHandle, pinnedArray.AddrOfPinnedObject(), bufferSize, IntPtr.Zero);

				// FilterGetMessage returns an HRESULT; 0 means success.
				if (hr == 0)
				{
					using (MemoryStream ms = new MemoryStream(buffer))
					{
						using (BinaryReader br = new BinaryReader(ms))
						{
							// Layout read: four 64-bit values, then a NUL-terminated UTF-16 path.
							// Only the third and fourth values are passed on, as node ID and
							// flags.
							UInt64 messageID = br.ReadUInt64();
							UInt64 receivedEventFlags = br.ReadUInt64();
							UInt64 fileSystemNodeID = br.ReadUInt64();
							UInt64 eventFlags = br.ReadUInt64();
							String path = br.ReadStringUTF16NullTerminated();

							if (progress != null)
							{
								FilterDriverMessage msg = new FilterDriverMessage(path, fileSystemNodeID, eventFlags);
								progress.Report(msg);
							}
						}
					}
				}
				else
				{
					// Any failure throws, which ends the reading loop.
					throw Marshal.GetExceptionForHR((int)hr);
				}
			}
			finally
			{
				pinnedArray.Free();
			}
		}


		private void OnMessageReceived(object sender, FilterDriverMessage msg)
		{
			OnFilterDriverMessageReceived?.Invoke(msg);
		}


		/// <summary>
		/// Unlike Progress&lt;T&gt;, which posts each report to the thread pool when there is no
		/// SynchronizationContext, this calls the handlers before Report returns.
		/// </summary>
		private class SynchronousProgress<T> : IProgress<T>
		{
			public event EventHandler<T> ProgressChanged;

			public void Report(T value)
			{
				ProgressChanged?.Invoke(this, value);
			}
		}
	}
}
