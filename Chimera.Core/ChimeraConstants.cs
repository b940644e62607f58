using System;

namespace Chimera.Core
{
    public static class ChimeraConstants
    {
        /// <summary>
        /// The version of the game, set by the engine layer at start-up
        /// </summary>
        public static Version gameVersion;
        public static bool isProductionBuild;
    }

    /// <summary>
    /// A dotted version number such as "1.2.3"; each part keeps its leading digits ("4b1" is 4)
    /// </summary>
    public class Version
    {
        readonly int[] m_parts;

        public Version(string version)
        {
            string[] parts = (version ?? string.Empty).Split('.');
            m_parts = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int digits = 0;
                while (digits < parts[i].Length && char.IsDigit(parts[i][digits]))
                {
                    digits++;
                }
                m_parts[i] = digits > 0 ? int.Parse(parts[i].Substring(0, digits)) : 0;
            }
        }

        public override string ToString()
        {
            return string.Join(".", m_parts);
        }
    }

    /// <summary>
    /// Marks a member as obsolete since the given SDK version
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ObsoleteInSdkVersionAttribute : Attribute
    {
        public readonly string version;

        public ObsoleteInSdkVersionAttribute(string version)
        {
            this.version = version;
        }
    }

    /// <summary>
    /// Grants rewards and currencies. The engine layer adds its own functionality through extension methods
    /// </summary>
    public class KoRewardManager
    {
    }
}
