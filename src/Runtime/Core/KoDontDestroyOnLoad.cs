/*
 * Keeps the object holding this component alive across scene loads.
 */
using UnityEngine;

namespace Chimera.Core
{
    public class KoDontDestroyOnLoad : MonoBehaviour
    {
        void Start()
        {
            DontDestroyOnLoad(this);
        }
    }
}
