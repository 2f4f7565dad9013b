/*
 * Receives a bind operation's data through COM callbacks and keeps it in memory for the caller.
 * OnDataAvailable copies the stream from the storage medium into Bytes, capped at 16 MiB.
 * OnStopBinding and any read failure leave a message in Error, every step is logged, and the other
 * callbacks accept defaults.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LorbeVan.Winks
{
    /// <summary>
    /// Only the interface is exposed to COM, with no generated class interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class AnimationBindCallback : IAnimationBindCallback
    {
        /// <summary>
        /// Callers read Bytes and Error once binding ends; each successful data callback replaces
        /// Bytes rather than appending to it.
        /// </summary>
        public byte[] Bytes;
        public string Error;
        private readonly Action<string> log;
        public AnimationBindCallback(Action<string> logger) { log = logger; }
        public int OnStartBinding(uint r, IntPtr b) { return 0; }
        public int GetPriority(out int p) { p = 0; return 0; }
        public int OnLowResource(uint r) { return 0; }
        public int OnProgress(uint p, uint m, uint s, string t) { return 0; }
        public int OnStopBinding(int hr, string error)
        {
            log("Bind callback stopped HR=" + hr.ToString("X8"));
            // A negative HRESULT marks failure; with no error text, the code itself in hex becomes
            // the message.
            if (hr < 0) Error = error ?? hr.ToString("X8");
            return 0;
        }
        /// <summary>
        /// Both of these return E_NOTIMPL.
        /// </summary>
        public int GetBindInfo(out uint flags, IntPtr info) { flags = 0; return unchecked((int)0x80004001); }
        public int OnObjectAvailable(ref Guid iid, IntPtr value) { return unchecked((int)0x80004001); }
        public int OnDataAvailable(uint flags, uint size, IntPtr format, IntPtr medium)
        {
            try
            {
                log("Bind callback data size=" + size + " flags=" + flags);
                // The medium's first 32-bit field must be 4, the stream kind named in the error,
                // and the stream pointer sits one pointer-width after it.
                if (medium == IntPtr.Zero || Marshal.ReadInt32(medium) != 4)
                    throw new System.IO.IOException("Expected an internal IStream");
                if (size > 16777216) throw new System.IO.IOException("Animation exceeds size limit");
                var pointer = Marshal.ReadIntPtr(medium, IntPtr.Size);
                if (pointer == IntPtr.Zero) throw new System.IO.IOException("Internal stream is null");
                var comObject = Marshal.GetObjectForIUnknown(pointer);
                try
                {
                    var stream = (System.Runtime.InteropServices.ComTypes.IStream)comObject;
                    using (var memory = new System.IO.MemoryStream())
                    {
                        // IStream.Read reports its count through an unmanaged cell, zeroed before
                        // each call so a stale count cannot be reused.
                        var count = Marshal.AllocHGlobal(4);
                        try
                        {
                            var buffer = new byte[8192];
                            while (memory.Length < size)
                            {
                                // For size 20000 the requests are 8192, 8192, then 3616; a stream
                                // that returns nothing ends the loop early.
                                var request = (int)Math.Min(buffer.Length, size - memory.Length);
                                Marshal.WriteInt32(count, 0);
                                stream.Read(buffer, request, count);
                                var read = Marshal.ReadInt32(count);
                                if (read <= 0) break;
                                memory.Write(buffer, 0, read);
                            }
                        }
                        finally { Marshal.FreeHGlobal(count); }
                        Bytes = memory.ToArray();
                        log("Bind callback read bytes=" + Bytes.Length);
                    }
                }
                finally { if (Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject); }
                return 0;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                log("Bind callback error " + Error);
                // Any failure is logged and reported as E_FAIL.
                return unchecked((int)0x80004005);
            }
        }
    }
}
