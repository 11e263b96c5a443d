// Stand-in for the AsyncPipes library: message passing over a named pipe between the assistant
// (NamedPipeStreamClient) and its MAPI helper (NamedPipeStreamServer), written over
// System.IO.Pipes. Each message is sent as a 4-byte length and the message's bytes; every message
// that arrives raises MessageReceived on a background thread.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace AsyncPipes
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(byte[] message)
        {
            Message = message;
        }

        public byte[] Message { get; private set; }
    }

    public abstract class NamedPipeStreamBase : IDisposable
    {
        private readonly object _writeLock = new object();
        protected PipeStream Pipe;
        protected volatile bool Disposed;

        protected NamedPipeStreamBase(string pipeName)
        {
            PipeName = pipeName;
        }

        public string PipeName { get; private set; }

        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Sends one message to the other end; throws when no other end is connected.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            var pipe = Connected();
            lock (_writeLock)
            {
                pipe.Write(BitConverter.GetBytes(message.Length), 0, 4);
                pipe.Write(message, 0, message.Length);
                pipe.Flush();
            }
        }

        protected abstract PipeStream Connected();

        /// <summary>
        /// Raises MessageReceived for each message until the other end goes away.
        /// </summary>
        protected void ReadMessages(PipeStream pipe)
        {
            byte[] length;
            while ((length = ReadExactly(pipe, 4)) != null)
            {
                var message = ReadExactly(pipe, BitConverter.ToInt32(length, 0));
                if (message == null)
                    break;
                var handler = MessageReceived;
                if (handler != null)
                    handler(this, new MessageEventArgs(message));
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, read, count - read);
                }
                catch (IOException)
                {
                    return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            Disposed = true;
            var pipe = Pipe;
            if (pipe != null)
                pipe.Dispose();
        }
    }

    /// <summary>
    /// Waits for one client at a time, and for the next one when a client goes away.
    /// </summary>
    public class NamedPipeStreamServer : NamedPipeStreamBase
    {
        public NamedPipeStreamServer(string pipeName)
            : base(pipeName)
        {
            new Thread(Serve) { IsBackground = true, Name = "NamedPipeStreamServer " + pipeName }.Start();
        }

        private void Serve()
        {
            while (!Disposed)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                    {
                        server.WaitForConnection();
                        Pipe = server;
                        ReadMessages(server);
                        Pipe = null;
                    }
                }
                catch (Exception)
                {
                    if (!Disposed)
                        Thread.Sleep(100);
                }
            }
        }

        protected override PipeStream Connected()
        {
            var pipe = Pipe;
            if (pipe == null || !pipe.IsConnected)
                throw new InvalidOperationException("No client is connected to pipe " + PipeName);
            return pipe;
        }
    }

    /// <summary>
    /// Connects to the server on the first send, waiting up to ConnectTimeout for it to listen.
    /// </summary>
    public class NamedPipeStreamClient : NamedPipeStreamBase
    {
        private readonly object _connectLock = new object();

        public NamedPipeStreamClient(string pipeName)
            : base(pipeName)
        {
            ConnectTimeout = 30000;
        }

        public int ConnectTimeout { get; set; }

        protected override PipeStream Connected()
        {
            lock (_connectLock)
            {
                var pipe = Pipe;
                if (pipe != null && pipe.IsConnected)
                    return pipe;
                var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                client.Connect(ConnectTimeout);
                Pipe = client;
                new Thread(() => ReadMessages(client)) { IsBackground = true, Name = "NamedPipeStreamClient " + PipeName }.Start();
                return client;
            }
        }
    }
}
