/*
 * A Unity asset that stores a serialized list of name/value string pairs. Lookups scan the list
 * for the first entry with an exactly matching name. Setting a key replaces that entry's value, or
 * appends a new pair when no entry matches.
 */
using System.Collections.Generic;
using Chimera.Core.Security;
using UnityEngine;

namespace Chimera.Unity.Security
{
    [CreateAssetMenu(menuName = "Chimera SDK/Keychain")]
    public class KoUnityKeychain : ScriptableObject
    {
        [System.Serializable]
        internal struct Key
        {
            public string name;
            public string value;
        }

        [SerializeField] internal List<Key> keys = new List<Key>();

        /// <summary>
        /// Returns the value of the first entry whose name equals keyname, or null when none
        /// matches; later entries with the same name are never read.
        /// </summary>
        public string GetKey(string keyname)
        {
            string value = null;

            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];

                if (key.name == keyname)
                {
                    value = key.value;
                    break;
                }
            }

            return value;
        }

        public void SetKey(string keyname, string value)
        {
            bool foundExisting = false;

            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];

                if (key.name == keyname)
                {
                    // Key is a struct, so key is a copy; writing it back into keys[i] is what
                    // stores the change, and without it the new value would be lost.
                    key.value = value;
                    keys[i] = key;
                    foundExisting = true;
                    break;
                }
            }

            if (!foundExisting)
            {
                keys.Add(new Key()
                {
                    name = keyname,
                    value = value
                });
            }
        }
    }
}
