/*
 * Routes completion events raised as EventHandler<SocketAsyncEventArgs> to user handlers of a
 * different EventArgs type, using a fixed pool of sixteen proxy methods. Acquire maps a free proxy
 * to a user handler and returns the proxy. Release clears that mapping. When a proxy fires,
 * InvokeCallback wraps the SocketAsyncEventArgs in a new T0 and may swap the sender for a
 * reflection proxy registered in the inherited TypeMap registry. The user handler is then called
 * with both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.Sockets;
using UnityEngine;

namespace Pooling
{
    /// <summary>
    /// Inherits TypeMap so InvokeCallback can reach the shared static sender-type registry through
    /// ResolveProxyType.
    /// </summary>
    class SocketEventPool<T0> : TypeMap where T0 : EventArgs
    {
        /// <summary>
        /// Maps each proxy delegate to the user handler it forwards to; a null value marks a free
        /// slot. Lookups work because delegates built from the same instance method and target
        /// compare equal.
        /// </summary>
        private readonly Dictionary<EventHandler<SocketAsyncEventArgs>, EventHandler<T0>> m_eventHandlers = new Dictionary<EventHandler<SocketAsyncEventArgs>, EventHandler<T0>>();

        /// <summary>
        /// Seeds exactly sixteen free slots; the pool never grows, so a seventeenth live Acquire
        /// fails.
        /// </summary>
        public SocketEventPool()
        {
            m_eventHandlers[ProxyHandler00] = null;
            m_eventHandlers[ProxyHandler01] = null;
            m_eventHandlers[ProxyHandler02] = null;
            m_eventHandlers[ProxyHandler03] = null;
            m_eventHandlers[ProxyHandler04] = null;
            m_eventHandlers[ProxyHandler05] = null;
            m_eventHandlers[ProxyHandler06] = null;
            m_eventHandlers[ProxyHandler07] = null;
            m_eventHandlers[ProxyHandler08] = null;
            m_eventHandlers[ProxyHandler09] = null;
            m_eventHandlers[ProxyHandler10] = null;
            m_eventHandlers[ProxyHandler11] = null;
            m_eventHandlers[ProxyHandler12] = null;
            m_eventHandlers[ProxyHandler13] = null;
            m_eventHandlers[ProxyHandler14] = null;
            m_eventHandlers[ProxyHandler15] = null;
        }

        /// <summary>
        /// Linear scan by value. The default null finds any free slot, and a handler finds the slot
        /// holding it. Dictionary order is not defined, so which matching slot is returned is not
        /// fixed.
        /// </summary>
        private EventHandler<SocketAsyncEventArgs> FindProxyEventHandler(EventHandler<T0> eventHandler = null)
        {
            foreach (var kv in m_eventHandlers)
            {
                if (kv.Value == eventHandler)
                    return kv.Key;
            }

            return null;
        }

        /// <summary>
        /// Returns the proxy delegate as object, or null after logging an error when all sixteen
        /// slots are taken.
        /// </summary>
        public object Acquire(EventHandler<T0> eventHandler)
        {
            var freeEventHandler = FindProxyEventHandler();
            if (freeEventHandler == null)
            {
                Debug.LogError("Good ol' Sockets: EventHandler<SocketAsyncEventArgs> pool depleted");
                return null;
            }

            // Acquiring the same handler twice takes two slots, and Release then frees only one
            // per call.
            m_eventHandlers[freeEventHandler] = eventHandler;

            return freeEventHandler;
        }

        /// <summary>
        /// Returns the freed proxy so the caller can detach it. Returns null if the handler holds
        /// no slot.
        /// </summary>
        public object Release(EventHandler<T0> eventHandler)
        {
            var proxyEventHandler = FindProxyEventHandler(eventHandler);
            if (proxyEventHandler == null)
                return null;

            m_eventHandlers[proxyEventHandler] = null;
            return proxyEventHandler;
        }

        /// <summary>
        /// Every ProxyHandler method passes itself here, so the dictionary lookup finds the user
        /// handler for that slot.
        /// </summary>
        private void InvokeCallback(EventHandler<SocketAsyncEventArgs> proxyEventHandler, object sender, SocketAsyncEventArgs args)
        {
            try
            {
                // Pass EvArgs to user callback
                var userEventHandler = m_eventHandlers[proxyEventHandler];
                // A slot released while an operation was pending has a null handler, so the event
                // is dropped.
                if (userEventHandler != null)
                {
                    // Create EvArgs instance by passing SocketAsyncEventArgs
                    var userEventArgs = Activator.CreateInstance(typeof(T0),
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new object[1] { args }, null);

                    // The lookup is by the sender's exact runtime type, so a subclass of a
                    // registered type gets no proxy.
                    var reflectionProxyType = ResolveProxyType(sender.GetType());

                    if (reflectionProxyType != null)
                    {
                        // The proxy type needs a parameterless constructor, which may be public or
                        // non-public.
                        object proxy = Activator.CreateInstance(reflectionProxyType,
                                                   BindingFlags.Public | BindingFlags.NonPublic |
                                                   BindingFlags.Instance,
                                                   null, // Binder
                                                   null, // Arguments
                                                   null); // CultureInfo
                        var reflectionProxy = proxy as IReflectionProxy;
                        if (reflectionProxy != null)
                        {
                            reflectionProxy.BindTarget(sender);
                        }
                        // The proxy replaces the sender even when it does not implement
                        // IReflectionProxy and so was never bound.
                        sender = proxy;
                    }


                    userEventHandler(sender, (T0) userEventArgs);
                }
            }
            catch (Exception ex)
            {
                // Logs the exception, then rethrows it to the code that raised the socket event.
                Debug.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Each of the sixteen proxies differs only in identity. Each forwards itself as the key
        /// for its own slot.
        /// </summary>
        private void ProxyHandler00(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler00, sender, args);
        }

        private void ProxyHandler01(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler01, sender, args);
        }

        private void ProxyHandler02(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler02, sender, args);
        }

        private void ProxyHandler03(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler03, sender, args);
        }

        private void ProxyHandler04(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler04, sender, args);
        }

        private void ProxyHandler05(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler05, sender, args);
        }

        private void ProxyHandler06(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler06, sender, args);
        }

        private void ProxyHandler07(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler07, sender, args);
        }

        private void ProxyHandler08(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler08, sender, args);
        }

        private void ProxyHandler09(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler09, sender, args);
        }

        private void ProxyHandler10(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler10, sender, args);
        }

        private void ProxyHandler11(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler11, sender, args);
        }

        private void ProxyHandler12(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler12, sender, args);
        }

        private void ProxyHandler13(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler13, sender, args);
        }

        private void ProxyHandler14(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler14, sender, args);
        }

        private void ProxyHandler15(object sender, SocketAsyncEventArgs args)
        {
            InvokeCallback(ProxyHandler15, sender, args);
        }
    }

}
