/*
 * Defines a serializable struct that groups a currency identifier, single and multiple icon
 * sprites, and two localization key strings.
 */
using System;
using UnityEngine;
using Chimera.Core;

namespace Chimera.Unity
{
    [Serializable]
    public struct KoCurrencyMetaData
    {
        public string currency;
        public Sprite singleIconSprite;
        public Sprite multipleIconSprite;
        public string nameLocalizationKey;
        public string amountLocalizationKey;
    }
}
