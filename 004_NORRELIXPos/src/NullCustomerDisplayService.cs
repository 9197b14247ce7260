/*
 * Does nothing. IsEnabled is false and every display call is ignored, so it can stand in wherever
 * no customer screen is attached.
 */
using System;

namespace NORRELIX.Pos
{
    internal sealed class NullCustomerDisplayService : ICustomerDisplayService, IDisposable
    {
        public bool IsEnabled => false;

        public void Start()
        {
        }

        public void ShowState(CustomerDisplayState state)
        {
        }

        public void ShowIdle(CustomerDisplayState state)
        {
        }

        public void ShowMessage(string message)
        {
        }

        public void Clear()
        {
        }

        public void Dispose()
        {
        }
    }
}
