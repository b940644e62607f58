/*
 * Tracks one in-app purchase at a time, from the start request to the reported result. The
 * StartPurchase overloads all end in the string version. That version keeps a current purchase
 * context, records the modified master ID as in progress, and dispatches an attempted event.
 * ValidateTransaction is a coroutine that waits on each post-purchase validator in turn and
 * combines their answers by validationMode. It queues and logs successful events, then hands the
 * result to OnProductPurchaseCompleted. That method notifies the context callback, the global
 * callback and the event bus, then disposes the context. Validators come from the instance
 * importer during LoadModule or from the Register methods.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Chimera.Core.Analytics;
using Chimera.Core.Store;

namespace Chimera.Unity.Store
{
	using UnityEngine;
	using UnityEngine.Scripting;
	using Chimera.Core;

	/// <summary>
	/// Standard generic interface for all IAP store integrations
	/// This class should be derived if you're integrating for a new store.
	/// 
	/// Calculation of what happens when a product is purchased is handled by Chimera internally.
	/// </summary>
	public abstract class KoBaseIAPStore : KoBehaviourSingletonModule<KoBaseIAPStore>, IIAPStore
	{
		
		/// <summary>
		/// Decides how ValidateTransaction combines validator results. RequireAll stops at the
		/// first failure, and RequireOne stops at the first success.
		/// </summary>
		public enum ValidationMode
		{
			RequireAll = 0,
			RequireOne = 1,
		}

		/// <summary>
		/// Only derived classes can set this, and until they do it holds RequireAll, the enum's
		/// zero value.
		/// </summary>
		public ValidationMode validationMode { get; protected set; }
		public bool logTransactionsToAnalytics = true;

		protected List<IPrePurchaseValidator> prePurchaseValidators = new List<IPrePurchaseValidator>();
		protected List<IPostPurchaseValidator> postPurchaseValidators = new List<IPostPurchaseValidator>();

		/// <summary>
		/// Receives revenue events only after they pass validation, in the order they were
		/// validated; nothing in this class dequeues them.
		/// </summary>
		protected Queue<KoRevenueEvent> unacknowledgedProducts = new Queue<KoRevenueEvent>();
		
		// Used to ensure we don't start a PurchaseProduct dupe.
		protected HashSet<string> purchaseMasterIDsInProgress = new HashSet<string>();


		/// <summary>
		/// ValidateTransaction reads validators through this property, not the field, so an
		/// override changes which validators run. The read-only wrapper stops callers from adding
		/// validators through it.
		/// </summary>
		public virtual IList<IPrePurchaseValidator> PrePurchaseValidators 
			=> prePurchaseValidators.AsReadOnly();
		public virtual IList<IPostPurchaseValidator> PostPurchaseValidators 
			=> postPurchaseValidators.AsReadOnly();
		

		/// <summary>
		/// Imports validators bound to the concrete store type and skips nulls and any already
		/// registered, so calling this again adds no duplicates. Post-purchase validators are
		/// registered before pre-purchase ones.
		/// </summary>
		protected virtual void Initialize()
		{
			var importer = KoInstanceImporter.defaultActivator;
			var defaultPrePurchaseValidators = importer.ImportAll<IPrePurchaseValidator>(this.GetType());
			var defaultPostPurchaseValidators = importer.ImportAll<IPostPurchaseValidator>(this.GetType());
			
			for( var i = 0; i < defaultPostPurchaseValidators.Count; ++i )
			{
				var validator = defaultPostPurchaseValidators[i];
				
				if( validator != null && !postPurchaseValidators.Contains(validator) )
				{
					postPurchaseValidators.Add(validator);
					KoLogger.Log("Store", $"[{nameof(KoBaseIAPStore)}] Automatically registered `{validator.GetType().Name.UnityPurple()}` post purchase validator");
				}
			}
			
			for( var i = 0; i < defaultPrePurchaseValidators.Count; ++i )
			{
				var validator = defaultPrePurchaseValidators[i];
				
				if( validator != null && !prePurchaseValidators.Contains(validator) )
				{
					prePurchaseValidators.Add(validator);
					KoLogger.Log("Store", $"[{nameof(KoBaseIAPStore)}] Automatically registered `{validator.GetType().Name.UnityPurple()}` pre purchase validator");
				}
			}
		}
		
		public override int loadPriority => 999 /* Really late */;

		/// <summary>
		/// Finishes in the same frame and always reports success once Initialize returns without
		/// throwing.
		/// </summary>
		public override IEnumerator LoadModule(LoadModuleContext context)
		{
			Initialize();
			context.isSuccessful = true;

			yield break;
		}

		/// <summary>
		/// Unlike Initialize, this does no duplicate check, so registering the same validator twice
		/// makes it run twice.
		/// </summary>
		[Preserve]
		public void RegisterPrePurchaseValidator( IPrePurchaseValidator validator )
		{
			prePurchaseValidators.Add(validator);
			KoLogger.Log("Store", $"[{nameof(KoBaseIAPStore)}] Manually registered `{validator.GetType().Name.UnityBlue()}` pre purchase validator");
		}

		
		[Preserve]
		public void RegisterPostPurchaseValidator( IPostPurchaseValidator validator )
		{
			postPurchaseValidators.Add(validator);
			KoLogger.Log("Store", $"[{nameof(KoBaseIAPStore)}] Manually registered `{validator.GetType().Name.UnityBlue()}` post purchase validator");
		}

		/// <summary>
		/// The base store restores nothing and reports false to both the per-call callback and
		/// onPurchasesRestored.
		/// </summary>
		public virtual void RestorePurchases(IAPPurchasesRestoredCallback callback = null)
		{
			bool wasRestored = false;

			callback?.Invoke(wasRestored);
			onPurchasesRestored?.Invoke(wasRestored);
		}

		public virtual void StartPurchase(string productMasterID)
		{
			// A direct call with no prepared context gets a placeholder context with "Unknown"
			// fields. Calls through the other overloads already set one, so this branch is
			// skipped.
			if( currentRevenuePurchaseContext == null )
			{
				currentRevenuePurchaseContext = new KoRevenuePurchaseContext(productMasterID, "Unknown", "Unknown");
			}
			
			var modifiedProductMasterID = GetModifiedMasterProductID(productMasterID);
			// The in-progress set and the attempted event use the modified ID, while the context
			// keeps the ID it was built with.
			purchaseMasterIDsInProgress.Add(modifiedProductMasterID);
			
			KoEvents.DispatchEventWithNamedParameters(
				EVENT_IAP_PURCHASE_ATTEMPTED,
				PARAM_IAP_ID, modifiedProductMasterID, 
				PARAM_REVENUE_PURCHASE_CONTEXT, currentRevenuePurchaseContext
			);
		}

		public virtual void StartPurchase(string productMasterID, IAPPurchaseCompletedCallback callback)
		{
			var context = new KoRevenuePurchaseContext(productMasterID, "Unknown", "Unknown");
			// Adapts the per-call callback to the context's completion delegate, passing on the
			// revenue event's productMasterID.
			context.onInAppPurchaseCompleted += ( revenueEvent, purchaseResult) =>
			{
				callback?.Invoke(revenueEvent.productMasterID, purchaseResult);
			};

			StartPurchase(context);
		}

		public virtual void StartPurchase(KoRevenuePurchaseContext revenuePurchaseContext)
		{
			// Replaces any earlier context without disposing it before handing over the unmodified
			// ID.
			currentRevenuePurchaseContext = revenuePurchaseContext;
			StartPurchase(revenuePurchaseContext.unmodifiedProductMasterID);
		}
		
		protected virtual void OnProductPurchaseCompleted(string productMasterID, KoPurchaseResult result, KoRevenueEvent revenueEvent)
		{
			try
			{
				purchaseMasterIDsInProgress.Remove(productMasterID);
			
				currentRevenuePurchaseContext?.onInAppPurchaseCompleted?.Invoke(revenueEvent, result);
				onProductPurchaseCompleted?.Invoke(productMasterID, result);
				KoEvents.DispatchEventWithNamedParameters(
					EVENT_IAP_PURCHASE_COMPLETE, 
					PARAM_REVENUE_EVENT, revenueEvent,
					PARAM_PURCHASE_RESULT, result,
					PARAM_REVENUE_PURCHASE_CONTEXT, (currentRevenuePurchaseContext != null && currentRevenuePurchaseContext.productMasterID == productMasterID) ? currentRevenuePurchaseContext : null
				);
			}
			finally
			{
				// Runs even if a callback throws, so the next purchase never inherits this
				// context. The context is disposed whether or not its ID matched.
				if( currentRevenuePurchaseContext != null )
				{
					currentRevenuePurchaseContext.Dispose();
					currentRevenuePurchaseContext = null;
				}
			}
		}

		protected virtual IEnumerator ValidateTransaction(KoRevenueEvent purchaseArgs)
		{
			bool successful = true;

			var debugSB = new StringBuilder();
			debugSB.AppendFormat( "[{0}] Validating purchase event\n", GetType().Name );
			debugSB.AppendFormat(" - Master ID: {0}\n", purchaseArgs.productMasterID);
			debugSB.AppendFormat(" - Unmodified Master ID: {0}\n", purchaseArgs.unmodifiedProductMasterID);
			debugSB.AppendFormat(" - Store ID: {0}\n", purchaseArgs.productStoreID);
			debugSB.AppendFormat(" - Kind: {0}\n", purchaseArgs.kind);
			debugSB.AppendFormat(" - Date Purchased: {0}\n", purchaseArgs.purchaseDate);
			debugSB.AppendFormat(" - Price: {0}\n", purchaseArgs.metaLocalizedPriceString);
			debugSB.AppendFormat(" - Currency: {0}", purchaseArgs.metaISOCurrencyCode);
			KoLogger.Log("Store", debugSB);

			if( PostPurchaseValidators != null )
			{
				for( var i = 0; i < PostPurchaseValidators.Count; ++i )
				{
					var validator = PostPurchaseValidators[i];

					// The callback may fire at once or on a later frame. WaitWhile checks the flag
					// each frame, so a validator that never calls back leaves the coroutine
					// waiting.
					bool isWaiting = true;
					bool wasSuccessful = false;
					if( validator != null )
					{
						KoLogger.Log("Store", $"[{GetType().Name}] Validating transaction with IPurchaseValidator \"{validator.GetType().Name}\"" );

						try
						{
							validator.PostPurchaseValidate(purchaseArgs, (success, reason ) =>
								{
									isWaiting = false;
									wasSuccessful = success;
									if( !success )
									{
										KoLogger.LogError("Store", $"[{GetType().Name}] ValidateTransaction: Failed validation with reason \"{reason}\"");
									}
									else
									{
										KoLogger.Log("Store", $"[{GetType().Name}] Validator returned successful" );
									}
								}
							);
						}
						catch (System.Exception e)
						{
							KoLogger.LogError("Store", $"[{GetType().Name}] ValidateTransaction: Failed validation because of uncaught exception");
							KoLogger.LogException(e);
							// Clearing the flags here stops a throwing validator from stalling the
							// wait, and it counts as a failure.
							isWaiting = false;
							wasSuccessful = false;
						}
					}
					else
					{
						// A null entry counts as a failed validation.
						isWaiting = false;
						wasSuccessful = false;
					}

					yield return new WaitWhile(() => isWaiting);

					// Example: with results true, false, true, RequireAll stops at the second and
					// fails. With false, true, RequireOne stops at the second and succeeds. With
					// false, false, RequireOne fails, because each result overwrites the last.
					switch(validationMode)
					{
						case ValidationMode.RequireAll:
							successful = successful && wasSuccessful;
							if( !successful )
							{
								goto exitValidationLoop;
							}
							break;

						case ValidationMode.RequireOne:
							successful = wasSuccessful;
							if( successful )
							{
								goto exitValidationLoop;
							}
							break;

						default:
							KoLogger.LogError("Store", $"[{GetType().Name}] ValidateTransaction: Unknown validation mode ({(int)validationMode}), failing");
							successful = false;
							goto exitValidationLoop;
					}
				}
			}

		exitValidationLoop:
			if( PostPurchaseValidators.Count <= 0 )
			{
				KoLogger.LogWarning("Store", $"[{GetType().Name}] No validators installed. Skipping");
			}
			else if( successful )
			{
				KoLogger.Log("Store", $"[{GetType().Name}] Validated transaction successfully with mode {validationMode}");
			}
			else
			{
				KoLogger.LogError("Store", $"[{GetType().Name}] Validated transaction failed with mode {validationMode}");
			}

			// Only validated purchases are queued for acknowledgement and sent to analytics.
			if( successful )
			{
				unacknowledgedProducts.Enqueue(purchaseArgs);
				
				if( logTransactionsToAnalytics )
					KoAnalytics.LogRevenueTransaction(purchaseArgs);
			}

			// resultCode is 0 on success and 3000 otherwise.
			var result = new KoPurchaseResult
			{
				resultCode = successful ? 0 : 3000,
				receipt = purchaseArgs.receiptPayload,
				transactionID = purchaseArgs.transactionID
			};
			
			// Completion is reported for both outcomes, which also clears the in-progress entry
			// and the context.
			OnProductPurchaseCompleted(purchaseArgs.productMasterID, result, purchaseArgs );
		}
	
		#region Implementations 
		
		/// <summary>
		/// These event and parameter names are the keys passed to KoEvents in StartPurchase and
		/// OnProductPurchaseCompleted.
		/// </summary>
		public const string EVENT_IAP_PURCHASE_ATTEMPTED = "iapPurchaseAttempted"; 
		public const string EVENT_IAP_PURCHASE_COMPLETE = "iapPurchaseComplete";

		public const string PARAM_IAP_ID = "iapID";
		public const string PARAM_REVENUE_EVENT = "revenueEvent";
		public const string PARAM_PURCHASE_RESULT = "purchaseResult";
		public const string PARAM_REVENUE_PURCHASE_CONTEXT = "revenuePurchaseContext";

		public abstract string StoreIDToMasterID(string productStoreID);
		public abstract string AnyStoreIDToMasterID(string productStoreID);
		
		public abstract string MasterIDToStoreID(string productMasterID);

		public abstract string GetUnmodifiedMasterID(string translatedMasterID);
		/// <summary>
		/// StartPurchase uses this to build the in-progress key and the attempted event's ID.
		/// </summary>
		public abstract string GetModifiedMasterProductID(string productMasterID);

		public abstract string GetProductCost(string productMasterID);

		public IAPPurchaseCompletedCallback onProductPurchaseCompleted { get; set; }
		public IAPPurchasesRestoredCallback onPurchasesRestored { get; set; }
		
		/// <summary>
		/// Set by StartPurchase and cleared by OnProductPurchaseCompleted, so it holds at most one
		/// purchase at a time.
		/// </summary>
		protected KoRevenuePurchaseContext currentRevenuePurchaseContext { get; private set; }
		
		public bool isInitialized { get; protected set; }

		public abstract int AcknowledgePurchases();

		/// <summary>
		/// Gets the IAPDefinition for the given masterIAPID.
		/// This may need to use Chimera logger to Error the application if critical settings are not found.
		/// </summary>
		public virtual KoIAPDefinition GetIAPDefinition(string masterIAPID)
		{
			// The base store has no definitions and returns null, not a definition or an error.
			return null;
		}
		
		public virtual IList<KoIAPDefinition> GetAllIAPDefinitions()
		{
			// Returns null here rather than an empty list.
			return null;
		}
		
		#endregion
	}
}
