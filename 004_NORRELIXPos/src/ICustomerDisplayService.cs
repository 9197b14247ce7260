using System;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Contract for a customer display that can be started, shown a state, idle screen or message,
    /// cleared and disposed.
    /// </summary>
    internal interface ICustomerDisplayService : IDisposable
    {
        bool IsEnabled { get; }
        void Start();
        void ShowState(CustomerDisplayState state);
        void ShowIdle(CustomerDisplayState state);
        void ShowMessage(string message);
        void Clear();
    }
}
