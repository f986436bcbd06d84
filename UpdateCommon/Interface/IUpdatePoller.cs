/*
 * Describes a cancellable background poller that checks every PollingInterval and raises
 * OnUpdateDetected with each batch of current/latest version pairs found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValviTra.Class;
using UpdateCommon.Impl;

namespace UpdateCommon.Interface
{
    public interface IUpdatePoller : ICancellableAsync
    {
        int PollingInterval { get; set; }
        event EventHandler<List<VersionComparison>> OnUpdateDetected;
        Task PollForUpdates();
    }
}
