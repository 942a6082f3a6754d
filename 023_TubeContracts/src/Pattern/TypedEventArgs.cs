using System;

namespace TubeContracts.Pattern
{
    /// <summary>
    /// Event data carrying one value.
    /// </summary>
    public class TypedEventArgs<T> : EventArgs
    {
        public TypedEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
