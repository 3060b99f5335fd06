/*
 * Declares a disposable handler with a parameterless Subscribe method.
 */
using System;

namespace SollaNex.Services.Enrollment
{
    public interface IEnrollmentEventHandler : IDisposable
    {
        void Subscribe();
    }
}
