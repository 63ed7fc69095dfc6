/*
 * Exception type that carries only a message and adds no data.
 */
using System;

namespace RalleRio
{
    public class SyncException : Exception
    {
        public SyncException(String message) :
            base(message)
        {
        }
    }
}
