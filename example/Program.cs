// Plays the part of a game's script: each command-line argument is sent over a loopback
// connection and received through the pool, with the receiving socket handed on in a proxy.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pooling;

namespace Example
{
    /// <summary>
    /// The caller's EventArgs, built by the pool from the completing SocketAsyncEventArgs.
    /// </summary>
    class ReceivedEventArgs : EventArgs
    {
        public ReceivedEventArgs(SocketAsyncEventArgs args)
        {
            ByteCount = args.BytesTransferred;
            Text = Encoding.UTF8.GetString(args.Buffer, args.Offset, args.BytesTransferred);
        }

        public int ByteCount { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Handed to the handler in place of the socket that raised the completion.
    /// </summary>
    class SocketProxy : IReflectionProxy
    {
        private object m_target;

        public void BindTarget(object proxiedObject)
        {
            m_target = proxiedObject;
        }

        public object GetBoundTarget()
        {
            return m_target;
        }
    }

    static class Program
    {
        private static readonly AutoResetEvent s_received = new AutoResetEvent(false);

        private static void OnReceived(object sender, ReceivedEventArgs args)
        {
            var socket = (Socket)((IReflectionProxy)sender).GetBoundTarget();
            Console.WriteLine($"received \"{args.Text}\" ({args.ByteCount} bytes) through {sender.GetType().Name} from {socket.RemoteEndPoint}");
            s_received.Set();
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <message> [<message> ...]");
                return 1;
            }

            TypeMap.Register(typeof(Socket), typeof(SocketProxy));
            var pool = new SocketEventPool<ReceivedEventArgs>();

            using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                client.Connect(listener.LocalEndPoint);

                using (var server = listener.Accept())
                using (var receiveArgs = new SocketAsyncEventArgs())
                {
                    receiveArgs.SetBuffer(new byte[4096], 0, 4096);
                    receiveArgs.Completed += (EventHandler<SocketAsyncEventArgs>)pool.Acquire(OnReceived);

                    foreach (var message in args)
                    {
                        // Pending until the client sends, so the message completes through Completed.
                        server.ReceiveAsync(receiveArgs);
                        client.Send(Encoding.UTF8.GetBytes(message));
                        s_received.WaitOne();
                    }

                    receiveArgs.Completed -= (EventHandler<SocketAsyncEventArgs>)pool.Release(OnReceived);
                }
            }

            return 0;
        }
    }
}
