using UnityEngine;
using Chimera.Core;

namespace Chimera.Unity
{
	/// <summary>
	/// Extension methods that extend the Syrizo functionality within the Unity engine.
	/// </summary>
	public static class CurrencyExtensions
	{
		/// <summary>
		/// Return metadata about the requested currency.
		/// </summary>
		public static KoCurrencyMetaData GetCurrencyMetaData(this Chimera.Core.KoRewardManager instance, string currencyID)
		{
			// The first match wins. Returns the default value when there is no match or no
			// settings asset.
			var currencyInfo = default(KoCurrencyMetaData);

			if (KoProjectSettings.Current != null &&
				KoProjectSettings.Current.currencyMetaData != null)
			{
				foreach (var candidateInfo in KoProjectSettings.Current.currencyMetaData)
				{
					if (candidateInfo.currency == currencyID)
					{
						currencyInfo = candidateInfo;
						break;
					}
				}
			}

			return currencyInfo;
		}
	}
}
