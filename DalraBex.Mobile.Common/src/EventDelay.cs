using System;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Throttles repeated taps: a call succeeds only when more than the active delay has passed
    /// since the last successful call, and only success moves the window.
    /// </summary>
    public static class EventDelay
    {
        public static readonly long InvokeDelay = 250; // A quarter of a second

        private static long _LastInvokeTime = 0;

        public static bool CanInvoke()
        {
            try
            {
                long now = UnixTimestampInMilliseconds;

                // Math.Abs lets a clock set backwards still pass once the gap is large enough; the
                // longer of the default and the custom delay wins, so a custom delay can only
                // lengthen the wait.
                bool result = Math.Abs(now - _LastInvokeTime) > Math.Max(InvokeDelay, _CustomInvokeDelay);

                // If the result is you can invoke
                if (result)
                {
                    // Then set the last invokation the current
                    _LastInvokeTime = now;
                }

                // Always return the result.
                return result;
            }
            finally
            {
                // Since there are two types of 'CanInovke' methods then set
                // the potentially incorrect value (set from 'CanInvoke(long)') 
                // back to the driver of this library (250).
                _CustomInvokeDelay = 0;
            }
        }

        private static long _CustomInvokeDelay;

        /// <summary>
        /// The custom delay applies to this one call only, because CanInvoke resets it to 0 when it
        /// returns.
        /// </summary>
        public static bool CanInvoke(long delay)
        {
            _CustomInvokeDelay = delay;
            return CanInvoke();
        }

        public static long UnixTimestampInMilliseconds
        {
            get
            { 
                return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            }
        }
    }
}
