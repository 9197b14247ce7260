/*
 * Gives the till one object for the customer display, so sale state, idle screens and messages can
 * be sent without checking whether a second screen exists. Create uses the real second-screen
 * service only when the terminal setting is on and a non-primary monitor is attached. Otherwise a
 * null service takes every call. Every publish method forwards to that single service and drops
 * null states, and Dispose releases the service.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
   internal sealed class CustomerDisplayCoordinator : IDisposable
   {
      private readonly ICustomerDisplayService _service;

      private CustomerDisplayCoordinator(ICustomerDisplayService service)
      {
         // A null argument is replaced with the null service, so _service is never null and no
         // member needs to check it.
         _service = service ?? new NullCustomerDisplayService();
      }

      public bool IsEnabled
      {
         get { return _service.IsEnabled; }
      }

      public static CustomerDisplayCoordinator Create(Form owner)
      {
         if (!IsSecondScreenEnabled())
         {
            return new CustomerDisplayCoordinator(new NullCustomerDisplayService());
         }

         // The first monitor that is not primary is used, in the order Screen.AllScreens returns
         // them.
         var secondaryScreen = Screen.AllScreens.FirstOrDefault(s => !s.Primary);
         if (secondaryScreen == null)
         {
            return new CustomerDisplayCoordinator(new NullCustomerDisplayService());
         }

         return new CustomerDisplayCoordinator(new SecondScreenCustomerDisplayService(owner, secondaryScreen));
      }

      public void Start()
      {
         _service.Start();
      }

      public void PublishState(CustomerDisplayState state)
      {
         if (state == null)
         {
            return;
         }

         _service.ShowState(state);
      }

      public void PublishIdle(CustomerDisplayState state)
      {
         if (state == null)
         {
            return;
         }

         _service.ShowIdle(state);
      }

      public void PublishMessage(string message)
      {
         _service.ShowMessage(message);
      }

      public void Clear()
      {
         _service.Clear();
      }

      public void Dispose()
      {
         _service.Dispose();
      }

      public static bool IsSecondScreenEnabled()
      {
         string raw = ConfigStore.GetTerminalValue("customer_display_second_screen_enabled", "0", false);
         // Accepts "1", or "true", "yes" or "on" in any case; anything else, including the default
         // "0", leaves the second screen off.
         return raw == "1"
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
      }

      public static CustomerDisplayState BuildIdleState(string statusMessage = "READY")
      {
         // A blank cashier name falls back to the cashier code, and GeneratedAt is local time.
         return new CustomerDisplayState
         {
            ProductName = "PrinoRia",
            StoreCode = AppSession.StoreCode,
            StoreName = AppSession.StoreName,
            PosCode = AppSession.PosCode,
            CashierName = string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName,
            Mode = "IDLE",
            StatusMessage = statusMessage,
            GeneratedAt = DateTime.Now
         };
      }
   }
}
