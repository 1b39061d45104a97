// Stand-in for the TV viewer's pipe client library (Ixtevik.DTV_X.Collaboration), which no package
// registry serves. It does the real work on .NET's named pipes, so it runs on Windows and on Linux.
// Each message travels as a 4-byte little-endian length followed by its bytes, so one read callback
// gets one whole message; the viewer stand-in in stubs/ViewerStandIn uses the same framing.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ixtevik.DTV_X.Collaboration
{
    /// <summary>
    /// Receives one message; data is memory from Marshal.AllocHGlobal that the callee frees.
    /// </summary>
    public delegate void ReadCallback(ref IntPtr data, ref uint length, int targetID, ref IntPtr param);

    public class DualNamedPipeClientManaged : IDisposable
    {
        private const string PIPE_PATH_PREFIX = @"\\.\pipe\";
        private const int CONNECT_TIMEOUT_MS = 100;
        private const uint ERROR_FILE_NOT_FOUND = 2;
        private const uint ERROR_WRITE_FAULT = 29;

        private ReadCallback mReadCallback;
        private IntPtr mCallbackParam;
        private NamedPipeClientStream mPipe;

        public uint SetReadCallback(ReadCallback callback, ref IntPtr param)
        {
            mReadCallback = callback;
            mCallbackParam = param;
            return 0;
        }

        /// <summary>
        /// Connects to a pipe such as \\.\pipe\NAME. The other arguments are CreateFile's, which
        /// .NET's pipes do not need. Returns 0 once connected, non-zero while no such pipe is served.
        /// </summary>
        public uint Create(string pipePath, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            string name = pipePath.StartsWith(PIPE_PATH_PREFIX) ? pipePath.Substring(PIPE_PATH_PREFIX.Length) : pipePath;
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(CONNECT_TIMEOUT_MS);
            }
            catch (Exception)
            {
                pipe.Dispose();
                return ERROR_FILE_NOT_FOUND;
            }
            mPipe = pipe;
            Task.Run(() => ReadLoop(pipe));
            return 0;
        }

        /// <summary>
        /// Sends one message; returns 0 when all of it was sent.
        /// </summary>
        public uint Write(byte[] data, uint length)
        {
            try
            {
                PipeMessage.Write(mPipe, data, (int)length);
                return 0;
            }
            catch (Exception)
            {
                return ERROR_WRITE_FAULT;
            }
        }

        private void ReadLoop(NamedPipeClientStream pipe)
        {
            try
            {
                byte[] message;
                while ((message = PipeMessage.Read(pipe)) != null)
                {
                    IntPtr data = Marshal.AllocHGlobal(message.Length);
                    Marshal.Copy(message, 0, data, message.Length);
                    uint length = (uint)message.Length;
                    mReadCallback?.Invoke(ref data, ref length, 0, ref mCallbackParam);
                }
            }
            catch (Exception)
            {
                // The pipe was closed or broken: no more messages.
            }
        }

        public void Dispose()
        {
            mPipe?.Dispose();
            mPipe = null;
        }
    }

    /// <summary>
    /// Length-prefixed framing of one message on a pipe.
    /// </summary>
    public static class PipeMessage
    {
        public static void Write(Stream stream, byte[] data, int length)
        {
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, length);
            stream.Write(header, 0, header.Length);
            stream.Write(data, 0, length);
            stream.Flush();
        }

        /// <summary>
        /// Returns null when the other end closed the pipe.
        /// </summary>
        public static byte[] Read(Stream stream)
        {
            var header = new byte[4];
            if (stream.ReadAtLeast(header, header.Length, false) < header.Length)
            {
                return null;
            }
            var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            return stream.ReadAtLeast(data, data.Length, false) < data.Length ? null : data;
        }
    }
}
