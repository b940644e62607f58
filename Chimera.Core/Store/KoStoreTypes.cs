using System;

namespace Chimera.Core.Store
{
    /// <summary>
    /// A store integration
    /// </summary>
    public interface IIAPStore
    {
    }

    /// <summary>
    /// Checks a purchase before it is made
    /// </summary>
    public interface IPrePurchaseValidator
    {
    }

    /// <summary>
    /// Checks a completed transaction, then reports through the callback whether it passed and, if not, why
    /// </summary>
    public interface IPostPurchaseValidator
    {
        void PostPurchaseValidate(KoRevenueEvent revenueEvent, Action<bool, string> onValidated);
    }

    public delegate void IAPPurchaseCompletedCallback(string productMasterID, KoPurchaseResult result);
    public delegate void IAPPurchasesRestoredCallback(bool wasRestored);

    /// <summary>
    /// A transaction reported by a store
    /// </summary>
    public class KoRevenueEvent
    {
        public string productMasterID;
        public string unmodifiedProductMasterID;
        public string productStoreID;
        public string kind;
        public DateTime purchaseDate;
        public string metaLocalizedPriceString;
        public string metaISOCurrencyCode;
        public string receiptPayload;
        public string transactionID;
    }

    /// <summary>
    /// The outcome of a purchase: result code 0 on success
    /// </summary>
    public class KoPurchaseResult
    {
        public int resultCode;
        public string receipt;
        public string transactionID;
    }

    /// <summary>
    /// Follows one purchase from its start until it completes
    /// </summary>
    public class KoRevenuePurchaseContext : IDisposable
    {
        public readonly string productMasterID;
        public readonly string unmodifiedProductMasterID;
        public readonly string source;
        public readonly string placement;

        public Action<KoRevenueEvent, KoPurchaseResult> onInAppPurchaseCompleted;

        public KoRevenuePurchaseContext(string productMasterID, string source, string placement)
        {
            this.productMasterID = productMasterID;
            this.unmodifiedProductMasterID = productMasterID;
            this.source = source;
            this.placement = placement;
        }

        public void Dispose()
        {
            onInAppPurchaseCompleted = null;
        }
    }

    public class KoIAPDefinition
    {
    }

    public static class KoStoreUtility
    {
        /// <summary>
        /// The name of the platform's store, e.g. "iOS:AppStore"
        /// </summary>
        public static string currentStoreName;
    }
}
