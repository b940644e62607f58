using System;
using UnityEngine;
using Chimera.Core;
using UnityEngine.SceneManagement;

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
