/*
 * Tests a pool that wraps a caller's EventHandler in a proxy usable as a SocketAsyncEventArgs
 * completion handler. Each test acquires a proxy from a new pool and raises a completion through
 * it, either a real loopback accept through the Accept helper or a direct call of the delegate,
 * then checks what the handler received. The socket subclasses give TypeMap separate sender types
 * to map. Its registry is static, so mappings made in one test stay in place for the others.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Pooling.Tests
{
    /// <summary>
    /// The caller's EventArgs type; it keeps the SocketAsyncEventArgs that the pool built it from.
    /// </summary>
    public class Received : EventArgs
    {
        public Received(SocketAsyncEventArgs args)
        {
            Args = args;
        }

        public SocketAsyncEventArgs Args { get; }
    }

    /// <summary>
    /// An EventArgs type with no constructor that the pool can call.
    /// </summary>
    public class NotBuildable : EventArgs
    {
    }

    /// <summary>
    /// A Socket subclass, so that tests can pass a sender type whose exact class is known.
    /// </summary>
    class Listener : Socket
    {
        public Listener() : base(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
        }
    }

    /// <summary>
    /// Registered in one test only: TypeMap's registry is static and shared.
    /// </summary>
    class ProxiedListener : Listener
    {
    }

    class ProxiedListenerChild : ProxiedListener
    {
    }

    class BoundProxy : IReflectionProxy
    {
        private object m_target;

        /// <summary>
        /// The constructor is private, yet the pool is expected to build this type when it replaces
        /// a sender.
        /// </summary>
        private BoundProxy()
        {
        }

        public void BindTarget(object proxiedObject)
        {
            m_target = proxiedObject;
        }

        public object GetBoundTarget()
        {
            return m_target;
        }
    }

    class OtherProxy : IReflectionProxy
    {
        public void BindTarget(object proxiedObject)
        {
        }

        public object GetBoundTarget()
        {
            return null;
        }
    }

    public class SocketEventPoolTests
    {
        /// <summary>
        /// Raises a real accept completion on the listener through the proxy, and waits until the
        /// proxy has run: the handler attached after it runs after it.
        /// </summary>
        private static SocketAsyncEventArgs Accept(Socket listener, object proxy)
        {
            // Disposes the listener it was given, so each test passes in a new one.
            using (listener)
            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            using (var done = new ManualResetEventSlim())
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                var args = new SocketAsyncEventArgs();
                // Attached before the handler that sets done, so once done is set the proxy has
                // already run.
                args.Completed += (EventHandler<SocketAsyncEventArgs>)proxy;
                args.Completed += (sender, e) => done.Set();
                // The result must be true: a false result means the accept finished synchronously,
                // and Completed is then not raised.
                Assert.True(listener.AcceptAsync(args));
                client.Connect(listener.LocalEndPoint);
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
                // The accepted connection is not used afterwards. Only args is returned, for the
                // test to compare.
                args.AcceptSocket.Dispose();
                return args;
            }
        }

        [Fact]
        public void AcquiredProxyCarriesACompletionToTheHandler()
        {
            var pool = new SocketEventPool<Received>();
            var calls = 0;
            object seenSender = null;
            Received seenArgs = null;
            var proxy = pool.Acquire((sender, e) =>
            {
                calls++;
                seenSender = sender;
                seenArgs = e;
            });
            var listener = new Listener();

            var args = Accept(listener, proxy);

            Assert.Equal(1, calls);
            Assert.Same(listener, seenSender);
            Assert.Same(args, seenArgs.Args);
            // Together with the first acquire, this makes sixteen live slots. The next acquire is
            // expected to return null.
            for (var i = 1; i < 16; i++)
                Assert.NotNull(pool.Acquire((sender, e) => { }));
            Assert.Null(pool.Acquire((sender, e) => { }));
        }

        [Fact]
        public void ReleaseFreesTheSlotOfItsHandler()
        {
            var pool = new SocketEventPool<Received>();
            var calls = 0;
            EventHandler<Received> handler = (sender, e) => calls++;
            var proxy = pool.Acquire(handler);

            // Release returns the proxy that was handed out for this handler. A second release of
            // the same handler finds no slot and returns null.
            Assert.Same(proxy, pool.Release(handler));
            Assert.Null(pool.Release(handler));
            using (var socket = new Listener())
                ((EventHandler<SocketAsyncEventArgs>)proxy)(socket, new SocketAsyncEventArgs());
            Assert.Equal(0, calls);
        }

        [Fact]
        public void RegisteredSenderTypeIsReplacedByABoundProxy()
        {
            // A null key and a second registration for the same type are both expected to leave
            // the first mapping, BoundProxy, in effect.
            TypeMap.Register(null, typeof(OtherProxy));
            TypeMap.Register(typeof(ProxiedListener), typeof(BoundProxy));
            TypeMap.Register(typeof(ProxiedListener), typeof(OtherProxy));
            var pool = new SocketEventPool<Received>();
            object seenSender = null;
            var proxy = pool.Acquire((sender, e) => seenSender = sender);
            var listener = new ProxiedListener();

            Accept(listener, proxy);

            var bound = Assert.IsType<BoundProxy>(seenSender);
            Assert.Same(listener, bound.GetBoundTarget());

            var child = new ProxiedListenerChild();
            Accept(child, proxy);
            // The child type has no registration of its own. The expected result is its raw
            // instance, so only the exact registered type is replaced.
            Assert.Same(child, seenSender);
        }

        [Fact]
        public void HandlerExceptionIsRethrownToTheCaller()
        {
            var thrown = new InvalidOperationException();
            var pool = new SocketEventPool<Received>();
            var proxy = (EventHandler<SocketAsyncEventArgs>)pool.Acquire((sender, e) => throw thrown);
            var unbuildable = (EventHandler<SocketAsyncEventArgs>)new SocketEventPool<NotBuildable>().Acquire((sender, e) => { });

            using (var socket = new Listener())
            {
                Assert.Same(thrown, Assert.Throws<InvalidOperationException>(() => proxy(socket, new SocketAsyncEventArgs())));
                // NotBuildable has no constructor that takes a SocketAsyncEventArgs, so building
                // the caller's args is expected to fail with MissingMethodException.
                Assert.Throws<MissingMethodException>(() => unbuildable(socket, new SocketAsyncEventArgs()));
            }
        }
    }
}
