/*
 * Generic pair of a checked item and the exception raised for it, if any. Item can only be set
 * through a constructor, and Exception stays null with the one-argument form.
 */
using System;

namespace GALLANIX.Common.Types
{
    public class PingResult<T>
    {
        public T Item { get; private set; }
        public Exception Exception { get; set; }

        public PingResult(T item) { Item = item; }
        public PingResult(T item, Exception exception) { Item = item; Exception = exception; }
    }
}
