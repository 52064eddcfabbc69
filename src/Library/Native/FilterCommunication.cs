/*
 * Declares P/Invoke entry points that let a user-mode process talk to a file system minifilter.
 * They connect to the filter's named communication port, send a message and receive its reply,
 * wait for messages the filter posts, and close the port handle. The fltlib functions return an
 * HRESULT as a uint, where zero means success.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FSEventsApp.Library.Native
{
    public static class FilterCommunication
    {

        [DllImport("fltlib.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint FilterConnectCommunicationPort(
             string lpPortName,
             uint dwOptions,     // must be zero 
             IntPtr lpContext,
             uint dwSizeOfContext,
             IntPtr lpSecurityAttributes, // optional, can be null
             out SafeFileHandle hPort);

        [DllImport("fltlib.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint FilterSendMessage(
            SafeHandle hPort,
            IntPtr lpInBuffer,
            uint dwInBufferSize,
            IntPtr lpOutBuffer,  // delivers the response to the sender's message
            uint dwOutBufferSize,
            out uint lpBytesReturned);


        /// <summary>
        /// With lpOverlapped set to IntPtr.Zero the call blocks until a message arrives. The buffer
        /// must begin with a FILTER_MESSAGE_HEADER, followed by the filter's payload.
        /// </summary>
        [DllImport("fltlib.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint FilterGetMessage(
            SafeFileHandle hPort,
            IntPtr lpMessageBuffer,
            uint dwMessageBufferSize,
            IntPtr lpOverlapped);  


        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(SafeFileHandle hObject);
    }
}
