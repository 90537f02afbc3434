/*
 * Reports, for a given Guid, whether it counts as stopped.
 */
using System;

namespace DuplicateDetection.BackgroundProcessor.Operations
{
    public interface IStoppedHandler
    {
        bool IsStopped(Guid id);
    }
}
