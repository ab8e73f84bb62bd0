// Helper classes and interfaces needed to make it work.

namespace Pooling
{
    /// <summary>
    /// Built through a parameterless constructor, then given the original event sender.
    /// </summary>
    interface IReflectionProxy : IxdaRen.GoodOldSockets.Internal.IReflectionProxyMarker
    {
        void BindTarget(object proxiedObject);
        object GetBoundTarget();
    }
}
