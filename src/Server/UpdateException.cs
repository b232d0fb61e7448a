/*
 * Exception type that only passes its message to the base class.
 */
using System;

namespace ValneRa.Server
{
    class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
    }
}
