/*
 * Wraps System.TimeSpan for Unity serialization. The value is written as its default TimeSpan
 * string before serialization and parsed back after load, with a validity flag and a compact
 * readable label.
 */
using UnityEngine;
using Chimera.Core;

namespace Chimera.Unity
{
	[System.Serializable]
	public struct UnityTimeSpan : ISerializationCallbackReceiver
	{
		System.TimeSpan m_timeSpan;

		[SerializeField][HideInInspector]
		string m_timeSpanEncoded;
		[SerializeField][HideInInspector]
		bool m_isEncodingValid;
		[SerializeField][HideInInspector]
		string m_previewLabel;

		#region ISerializationCallbackReceiver implementation

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
			m_timeSpanEncoded = m_timeSpan.ToString();
		}

		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			// On a failed parse m_timeSpan becomes TimeSpan.Zero and m_isEncodingValid is false.
			m_isEncodingValid = System.TimeSpan.TryParse(m_timeSpanEncoded, out m_timeSpan);
			m_previewLabel = GetPreviewLabel(m_timeSpan);
		}

		#endregion

		public static implicit operator System.TimeSpan(UnityTimeSpan unityTimeSpan)
		{
			return unityTimeSpan.m_timeSpan;
		}

		public static explicit operator UnityTimeSpan(System.TimeSpan timeSpan)
		{
			return new UnityTimeSpan { m_timeSpan = timeSpan, m_timeSpanEncoded = timeSpan.ToString(), m_previewLabel = GetPreviewLabel(timeSpan), m_isEncodingValid = true, };
		}

		/// <summary>
		/// Builds a compact label: 1 day 2:03:04.005 gives "1d 2h 3m 4.005s", and 90 seconds gives
		/// "1m 30.000s". Hours are always shown once the span reaches a day, even at zero. Minutes
		/// are always shown once it reaches a minute.
		/// </summary>
		static string GetPreviewLabel(System.TimeSpan timeSpan)
		{
			var stringBuilder = new System.Text.StringBuilder();

			if (timeSpan.TotalDays >= 1d)
			{
				stringBuilder.AppendFormat("{0}d ", timeSpan.TotalDays.ToString("0"));
			}

			if (timeSpan.Hours > 0 || timeSpan.TotalDays >= 1d)
			{
				stringBuilder.AppendFormat("{0}h ", timeSpan.Hours);
			}

			if (timeSpan.Minutes > 0 || timeSpan.TotalMinutes >= 1d)
			{
				stringBuilder.AppendFormat("{0}m ", timeSpan.Minutes);
			}

			// Milliseconds are padded to three digits, so 5 ms reads ".005" and not ".5".
			stringBuilder.AppendFormat("{0}.{1}s", timeSpan.Seconds, timeSpan.Milliseconds.ToString("D3"));

			return stringBuilder.ToString();
		}
	}
}
