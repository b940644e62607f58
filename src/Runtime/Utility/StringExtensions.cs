/*
 * Extension methods that wrap a string in Unity rich text tags for colour, bold, italics or size.
 * Each named colour helper forwards a fixed hex code to UnityColourize. Every method takes
 * onlyIfInEditor; when it is true and the code is not running in the editor, the string comes back
 * unchanged, so builds can skip the markup.
 */
using UnityEngine;

namespace Chimera.Unity
{
    public static class StringExtensions
    {
        public static string UnityRed(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("C92E36", onlyIfInEditor);
        }
        public static string UnityBlue(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("18608C", onlyIfInEditor);
        }
        public static string UnityAqua(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("2196DE", onlyIfInEditor);
        }
        public static string UnityPurple(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("4C1BA1", onlyIfInEditor);
        }
        public static string UnityOrange(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("BA720D", onlyIfInEditor);
        }
        public static string UnityYellow(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("F2FF00", onlyIfInEditor);
        }
        public static string UnityGreen(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("35753C", onlyIfInEditor);
        }
        public static string UnityBlack(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("000000", onlyIfInEditor);
        }
        public static string UnityWhite(this string str, bool onlyIfInEditor = false)
        {
            return str.UnityColourize("FFFFFF", onlyIfInEditor);
        }
        /// <summary>
        /// color is inserted after a '#' with no validation, so it should be hex digits without the
        /// '#'; for example "Hi".UnityColourize("FF0000") gives
        /// &lt;color="#FF0000"&gt;Hi&lt;/color&gt;.
        /// </summary>
        public static string UnityColourize(this string str, string color, bool onlyIfInEditor = false)
        {
            // With the default of false the tag is always added, in the editor and in builds
            // alike.
            if (onlyIfInEditor && !Application.isEditor)
            {
                return str;
            }

            return $"<color=\"#{color}\">{str}</color>";
        }
        /// <summary>
        /// Bold, italics and size repeat the same editor guard rather than going through
        /// UnityColourize.
        /// </summary>
        public static string UnityBold(this string str, bool onlyIfInEditor = false)
        {
            if (onlyIfInEditor && !Application.isEditor)
            {
                return str;
            }

            return $"<b>{str}</b>";
        }
        public static string UnityItalics(this string str, bool onlyIfInEditor = false)
        {
            if (onlyIfInEditor && !Application.isEditor)
            {
                return str;
            }

            return $"<i>{str}</i>";
        }
        /// <summary>
        /// size is written as a plain integer, so "x".UnitySize(20) yields
        /// &lt;size=20&gt;x&lt;/size&gt;.
        /// </summary>
        public static string UnitySize(this string str, int size, bool onlyIfInEditor = false)
        {
            if (onlyIfInEditor && !Application.isEditor)
            {
                return str;
            }

            return $"<size={size}>{str}</size>";
        }
    }
}
