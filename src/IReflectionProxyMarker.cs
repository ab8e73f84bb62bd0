namespace IxdaRen.GoodOldSockets.Internal
{
    /// <summary>
    /// Marks a type as a reflection proxy. It has no members: nothing calls one.
    /// </summary>
    interface IReflectionProxyMarker
    {
    }
}
