using System;
using System.Collections.Generic;
using Chimera.Core.Store;

namespace Chimera.Core.Analytics
{
    public static class KoAnalytics
    {
        [Flags]
        public enum DebugFlags
        {
            None = 0,
            /// <summary>
            /// Writes each revenue transaction to the log
            /// </summary>
            LogRevenue = 1 << 0,
        }

        public static DebugFlags debugFlags;

        /// <summary>
        /// The revenue transactions logged so far, in order, waiting for an analytics backend to send them
        /// </summary>
        public static readonly Queue<KoRevenueEvent> pendingRevenueTransactions = new Queue<KoRevenueEvent>();

        public static void LogRevenueTransaction(KoRevenueEvent revenueEvent)
        {
            pendingRevenueTransactions.Enqueue(revenueEvent);

            if ((debugFlags & DebugFlags.LogRevenue) != 0)
            {
                KoLogger.Log("Analytics", $"[KoAnalytics] Revenue transaction `{revenueEvent.transactionID}` for `{revenueEvent.productMasterID}` ({revenueEvent.metaLocalizedPriceString} {revenueEvent.metaISOCurrencyCode})");
            }
        }
    }
}
