using ValviTra.Stateful.Impl;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValviTra.Stateful.Interface
{
    /// <summary>
    /// Answers queries about which states are currently entered, in sync and async form.
    /// </summary>
    public interface IStateTracker
    {
        event EventHandler<Tuple<IStateInfo, IStatusChangeInfo>> OnStateChanged;
        Task<Dictionary<IStateInfo, StateStatus>> GetStatuses(params IStateInfo[] stateInfos);
        bool HasAll(IStateInfo[] states);
        Task<bool> HasAllAsync(params IStateInfo[] states);
        bool HasAny(IStateInfo[] states);
        Task<bool> HasAnyAsync(params IStateInfo[] states);
        Task<bool> HasAsync(IStateInfo state);
        bool Has(IStateInfo state);
    }
}
