/*
 * Wraps System.DateTime so Unity can serialize it. The value is written as a round-trip "o" string
 * before serialization and parsed back afterwards, with a flag for parse success and a readable
 * label.
 */
using UnityEngine;
using Chimera.Core;
using System.Globalization;

namespace Chimera.Unity
{
	[System.Serializable]
	public struct UnityDateTime : ISerializationCallbackReceiver
	{
		internal System.DateTime m_dateTime;

		[SerializeField][HideInInspector]
		internal string m_dateTimeEncoded;
		[SerializeField][HideInInspector]
		internal bool m_isEncodingValid;
		[SerializeField][HideInInspector]
		internal string m_previewLabel;

		public void OnBeforeSerialize()
		{
			m_dateTimeEncoded = m_dateTime.ToString("o", CultureInfo.InvariantCulture);
		}

		public void OnAfterDeserialize()
		{
			// RoundtripKind keeps the DateTimeKind, so a UTC value comes back as UTC. On failure
			// m_dateTime becomes DateTime.MinValue and the flag is false. The "F" label uses the
			// current culture, unlike the stored encoding.
			m_isEncodingValid = System.DateTime.TryParse(m_dateTimeEncoded, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out m_dateTime);
			m_previewLabel = m_dateTime.ToString("F");
		}

		public static implicit operator System.DateTime(UnityDateTime unityDateTime)
		{
			return unityDateTime.m_dateTime;
		}

		public static explicit operator UnityDateTime(System.DateTime dateTime)
		{
			return new UnityDateTime { m_dateTime = dateTime, m_dateTimeEncoded = dateTime.ToString("o", CultureInfo.InvariantCulture), m_previewLabel = dateTime.ToString("F"), m_isEncodingValid = true, };
		}
	}
}
