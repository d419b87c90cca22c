using System;

namespace Quest.FastData
{
    /// <summary>
    /// Called when a task starts; the returned object is disposed when the task ends.
    /// </summary>
    public delegate IDisposable FastDataTaskStartedHandled(object sender, IFastTask task);
}
