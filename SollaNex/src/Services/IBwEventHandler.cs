/*
 * Declares a disposable handler that also exposes a parameterless Stop method.
 */
using System;

namespace SollaNex.Services
{
    public interface IBwEventHandler : IDisposable
    {
        void Stop();
    }
}
