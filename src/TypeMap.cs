using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pooling
{
    class TypeMap
    {
        // Static reflection proxy factory registry
        // --------------------------------------------------------------------------------
        // The key is the runtime type of an event sender
        // The value is the proxy type created to wrap a sender of that type

        private static readonly Dictionary<Type, Type> s_reflectionProxyTypes =
                new Dictionary<Type, Type>(50, new ReferenceTypeComparer());

        /// <summary>
        /// Types compare by reference, so only the exact runtime type matches; a subclass of a
        /// registered type gets no proxy.
        /// </summary>
        private sealed class ReferenceTypeComparer : IEqualityComparer<Type>
        {
            public bool Equals(Type x, Type y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Type type)
            {
                return type != null ? type.GetHashCode() : 0;
            }
        }

        // Registers a reflection proxy type to be used for senders of the exact type passed
        //    \param type Runtime type of the sender
        //    \param proxyType Reflection proxy type created for such a sender
        public static void Register(Type type, Type proxyType)
        {
            // A null type is ignored instead of throwing.
            if (type == null)
                return;

            // The first registration for a type wins; later calls for the same type leave it
            // unchanged.
            if (!s_reflectionProxyTypes.ContainsKey(type))
                s_reflectionProxyTypes.Add(type, proxyType);
        }

        protected static Type ResolveProxyType(Type type)
        {
            // Returns null for an unregistered type. The argument must not be null, since
            // dictionary lookups reject null keys.
            if (!s_reflectionProxyTypes.TryGetValue(type, out type))
                return null;
            return type;
        }
    }

}
