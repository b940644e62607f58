/*
 * Wraps a string together with its hash code, which is computed once at construction. Equality
 * compares the stored hashes first and only compares the strings when those hashes match.
 * GetHashCode returns the stored hash, and strings convert to this type implicitly.
 */
using System;

namespace Chimera.Core
{
    /// <summary>
    /// A string with its hash computed once, compared and hashed by that string
    /// </summary>
    public readonly struct HashedString : IEquatable<HashedString>
    {
        readonly string m_value;
        readonly int m_hash;

        public HashedString(string value)
        {
            m_value = value;
            // A null string gets hash 0, so a default HashedString equals one built from null.
            m_hash = value != null ? value.GetHashCode() : 0;
        }

        public static implicit operator HashedString(string value)
        {
            return new HashedString(value);
        }

        public static bool operator ==(HashedString a, HashedString b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(HashedString a, HashedString b)
        {
            return !a.Equals(b);
        }

        public bool Equals(HashedString other)
        {
            return m_hash == other.m_hash && m_value == other.m_value;
        }

        public override bool Equals(object obj)
        {
            return obj is HashedString other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_hash;
        }

        public override string ToString()
        {
            return m_value;
        }
    }
}
