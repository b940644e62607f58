/*
 * Drives purchases through a small store subclass that reports each purchase by starting its
 * transaction validation coroutine, then checks completion results, callbacks, events and
 * analytics. Validators are either imported by the loader according to their import permissions or
 * passed straight to ReportPurchase, and the validation mode decides whether one or all of them
 * must pass. Results are collected as productID:resultCode strings in the store's completed list,
 * where 0 marks success and 3000 appears when validation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chimera.Core;
using Chimera.Core.Analytics;
using Chimera.Core.Store;
using Chimera.Unity.Store;
using UnityEngine;
using Xunit;

namespace Chimera.Unity.Tests
{
    public class StoreTests : EngineTest
    {
        /// <summary>
        /// A store integration: the platform reports each purchase by calling ValidateTransaction
        /// </summary>
        public class TestStore : KoBaseIAPStore
        {
            /// <summary>
            /// Collects product id and result code pairs from onProductPurchaseCompleted; the tests
            /// read it and then clear it.
            /// </summary>
            public readonly List<string> completed = new List<string>();

            /// <summary>
            /// Identity mappings make store ids, master ids and modified ids the same string, so
            /// test product names pass through unchanged.
            /// </summary>
            public override string StoreIDToMasterID(string productStoreID) => productStoreID;
            public override string AnyStoreIDToMasterID(string productStoreID) => productStoreID;
            public override string MasterIDToStoreID(string productMasterID) => productMasterID;
            public override string GetUnmodifiedMasterID(string translatedMasterID) => translatedMasterID;
            public override string GetModifiedMasterProductID(string productMasterID) => productMasterID;
            public override string GetProductCost(string productMasterID) => "0.99";
            /// <summary>
            /// Reports how many products await acknowledgement without clearing them.
            /// </summary>
            public override int AcknowledgePurchases() => unacknowledgedProducts.Count;

            /// <summary>
            /// Exposes the base class set of master ids whose purchase has started and not yet
            /// finished.
            /// </summary>
            public ICollection<string> inProgress => purchaseMasterIDsInProgress;

            public void ReportPurchase(string productMasterID, ValidationMode mode = ValidationMode.RequireAll, params IPostPurchaseValidator[] validators)
            {
                // Mode and validators are stored on the store itself and carry into later
                // purchases; an empty validator list keeps whatever is already installed.
                validationMode = mode;
                if (validators.Length > 0)
                {
                    postPurchaseValidators.Clear();
                    postPurchaseValidators.AddRange(validators);
                }
                // Transaction ids are t- plus the product id, which the tests match in callbacks
                // and analytics.
                var revenueEvent = new KoRevenueEvent() { productMasterID = productMasterID, transactionID = "t-" + productMasterID, receiptPayload = "receipt" };
                StartCoroutine(ValidateTransaction(revenueEvent));
            }
        }

        /// <summary>
        /// The import permission lets the loader install this validator into TestStore, and
        /// implementing both interfaces puts it in the post-purchase and the pre-purchase lists.
        /// </summary>
        [ImportPermissions(ImportFlags.Import, typeof(TestStore))]
        public class RefusesFree : IPostPurchaseValidator, IPrePurchaseValidator
        {
            public void PostPurchaseValidate(KoRevenueEvent revenueEvent, Action<bool, string> onValidated)
            {
                // Fails only for the product named free, passing the message as the reason.
                onValidated(revenueEvent.productMasterID != "free", "free is refused");
            }
        }

        /// <summary>
        /// Permissions of None keep the loader from importing this validator, so tests pass it in
        /// directly.
        /// </summary>
        [ImportPermissions(ImportFlags.None)]
        public class Answers : IPostPurchaseValidator
        {
            // true: passes at once, false: throws, null: answers when the test calls pending
            public bool? answer;
            public int asked;
            public Action<bool, string> pending;

            public void PostPurchaseValidate(KoRevenueEvent revenueEvent, Action<bool, string> onValidated)
            {
                // The callback is stored before answering, so a deferred validator can finish
                // later, and asked counts how often validation reached it.
                asked++;
                pending = onValidated;
                if (answer == false)
                {
                    throw new InvalidOperationException("validator broke");
                }
                if (answer == true)
                {
                    onValidated(true, null);
                }
            }
        }

        static TestStore CreateStore()
        {
            // The completion handler is set right after AddComponent, so every result the store
            // reports is appended to its own list.
            var store = new GameObject("Store").AddComponent<TestStore>();
            store.onProductPurchaseCompleted = (productMasterID, result) => store.completed.Add($"{productMasterID}:{result.resultCode}");
            return store;
        }

        /// <summary>
        /// Runs up to five frames for a result and returns the last one, or null when validation
        /// has not finished; clearing keeps results from leaking into the next call.
        /// </summary>
        static string Purchase(TestStore store, string productMasterID, KoBaseIAPStore.ValidationMode mode, params IPostPurchaseValidator[] validators)
        {
            store.ReportPurchase(productMasterID, mode, validators);
            EngineHost.RunFramesUntil(() => store.completed.Count > 0, 5);
            string result = store.completed.LastOrDefault();
            store.completed.Clear();
            return result;
        }

        [Fact]
        public void PurchasesAreValidatedAndCompleted()
        {
            CreateSettings();
            var store = CreateStore();
            StartLoader();
            // Starting the loader imports RefusesFree as the only post-purchase validator and as
            // the pre-purchase validator.
            Assert.Single(store.PostPurchaseValidators);
            Assert.IsType<RefusesFree>(store.PrePurchaseValidators.Single());

            var callbacks = new List<string>();
            // Starting a purchase marks it in progress, and this callback later receives the code,
            // receipt and transaction id.
            store.StartPurchase("gems", (productMasterID, result) => callbacks.Add($"{productMasterID}:{result.resultCode}:{result.receipt}:{result.transactionID}"));
            Assert.Contains("gems", store.inProgress);
            store.ReportPurchase("gems");
            EngineHost.RunFramesUntil(() => store.completed.Count == 1);
            // free is started without a callback; its attempt event carries the id both directly
            // and inside the purchase context.
            store.StartPurchase("free");
            var attempt = KoEvents.eventHistory.Last(koEvent => koEvent.name == KoBaseIAPStore.EVENT_IAP_PURCHASE_ATTEMPTED);
            Assert.Equal("free", attempt.parameters[KoBaseIAPStore.PARAM_IAP_ID]);
            Assert.Equal("free", ((KoRevenuePurchaseContext)attempt.parameters[KoBaseIAPStore.PARAM_REVENUE_PURCHASE_CONTEXT]).productMasterID);
            store.ReportPurchase("free");
            EngineHost.RunFramesUntil(() => store.completed.Count == 2);

            // gems passes with 0 and free fails with 3000; only gems gets the callback and reaches
            // analytics as pending revenue, and one product remains unacknowledged.
            Assert.Equal(new[] { "gems:0", "free:3000" }, store.completed);
            Assert.Equal(new[] { "gems:0:receipt:t-gems" }, callbacks);
            Assert.Empty(store.inProgress);
            Assert.Equal(new[] { 0, 3000 }, KoEvents.eventHistory.Where(koEvent => koEvent.name == KoBaseIAPStore.EVENT_IAP_PURCHASE_COMPLETE)
                .Select(koEvent => ((KoPurchaseResult)koEvent.parameters[KoBaseIAPStore.PARAM_PURCHASE_RESULT]).resultCode));
            Assert.Equal("t-gems", KoAnalytics.pendingRevenueTransactions.Single().transactionID);
            Assert.Equal(1, store.AcknowledgePurchases());

            bool? restored = null;
            store.onPurchasesRestored = wasRestored => restored = wasRestored;
            // Restoring reports false both to the passed callback and to onPurchasesRestored.
            store.RestorePurchases(wasRestored => Assert.False(wasRestored));
            Assert.False(restored);
        }

        [Fact]
        public void ValidationModesAndFailingValidators()
        {
            var store = CreateStore();
            var passes = new Answers() { answer = true };
            var refuses = new RefusesFree();

            // Under RequireAll the refusal of free stops validation before passes is asked,
            // leaving asked at 0; RequireOne moves on to passes and succeeds, raising it to 1; for
            // gems the first validator already passes, so asked stays 1.
            Assert.Equal("free:3000", Purchase(store, "free", KoBaseIAPStore.ValidationMode.RequireAll, refuses, passes));
            Assert.Equal(0, passes.asked);
            Assert.Equal("free:0", Purchase(store, "free", KoBaseIAPStore.ValidationMode.RequireOne, refuses, passes));
            Assert.Equal(1, passes.asked);
            Assert.Equal("gems:0", Purchase(store, "gems", KoBaseIAPStore.ValidationMode.RequireOne, refuses, passes));
            Assert.Equal(1, passes.asked);

            // A throwing validator and a null validator both count as failure with code 3000, and
            // the exception is logged.
            Assert.Equal("gems:3000", Purchase(store, "gems", KoBaseIAPStore.ValidationMode.RequireAll, new Answers() { answer = false }));
            Assert.Contains("Failed validation because of uncaught exception", console);
            Assert.Equal("gems:3000", Purchase(store, "gems", KoBaseIAPStore.ValidationMode.RequireAll, new IPostPurchaseValidator[] { null }));

            // A deferred validator leaves the purchase unfinished, so Purchase returns null;
            // answering later completes it as gems:0.
            var later = new Answers();
            Assert.Null(Purchase(store, "gems", KoBaseIAPStore.ValidationMode.RequireAll, later));
            later.pending(true, null);
            Assert.True(EngineHost.RunFramesUntil(() => store.completed.SequenceEqual(new[] { "gems:0" }), 2));

            // A store with no validators approves the purchase and logs that none are installed.
            var bare = CreateStore();
            Assert.Equal("gems:0", Purchase(bare, "gems", KoBaseIAPStore.ValidationMode.RequireAll));
            Assert.Contains("No validators installed", console);
        }
    }
}
