/*
 * Exception type that carries only a message and adds no members of its own.
 */
using System;

namespace CortexManager
{
    public sealed class InstallException : Exception { public InstallException(string message) : base(message) { } }
}
