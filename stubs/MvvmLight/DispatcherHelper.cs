// Stand-in for MvvmLight's DispatcherHelper (GalaSoft.MvvmLight.Platform), the UI dispatcher
// of the client program. Under Mono the real one cannot dispatch; this one runs the action at once.
namespace GalaSoft.MvvmLight.Threading
{
    using System;

    public static class DispatcherHelper
    {
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (action != null)
            {
                action();
            }
        }
    }
}
