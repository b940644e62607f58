using System;
using UnityEngine;

namespace Chimera.Unity
{
	/// <summary>
	/// Random number generator for Unity
	/// </summary>
	public class KoUnityRandomizer : Chimera.Core.Math.IRandomizer
	{
		/// <summary>
		/// Returns an integer.
		/// </summary>
		/// <returns>
		/// The integer value.
		/// </returns>
		public int Next()
		{
			// Unity's int Range excludes max, so int.MaxValue is never returned.
			return UnityEngine.Random.Range(int.MinValue, int.MaxValue);
		}

		/// <summary>
		/// Returns an 64-bit signed integer.
		/// </summary>
		/// <returns>
		/// The 64-bit signed integer value.
		/// </returns>
		public long NextLong()
		{
			// Two 32-bit draws are joined, low in bytes 0-3 and high in 4-7, in BitConverter's
			// machine order. On little-endian, low=1 and high=2 give 0x0000000200000001. Each half
			// never holds int.MaxValue.
			var low = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
			var high = UnityEngine.Random.Range(int.MinValue, int.MaxValue);

			var lowBytes = BitConverter.GetBytes(low);
			var highBytes = BitConverter.GetBytes(high);
			return BitConverter.ToInt64(new byte[8]{
				lowBytes[0], lowBytes[1], lowBytes[2], lowBytes[3],
				highBytes[0], highBytes[1], highBytes[2], highBytes[3],
			}, 0);
		}

		/// <summary>
		/// Returns a double floating point value between 0.0 and 1.0
		/// </summary>
		/// <returns>
		/// The double floating point value between 0.0 and 1.0
		/// </returns>
		public double NextDouble()
		{
			// A float in [0, 1], both ends included, widened to double, so 1.0 can occur.
			return UnityEngine.Random.value;
		}

		/// <summary>
		/// Returns a double floating point value that is the specified range
		/// </summary>
		/// <param name='min'>
		/// Minimum.
		/// </param>
		/// <param name='max'>
		/// Max.
		/// </param>
		public double Range(double min, double max)
		{
			// Note: Unity random is only between floats (or ints)
			return UnityEngine.Random.Range((float)min, (float)max);
		}

		/// <summary>
		/// Returns a floating point value that is the specified range
		/// </summary>
		/// <param name='min'>
		/// Minimum.
		/// </param>
		/// <param name='max'>
		/// Max.
		/// </param>
		public float Range(float min, float max)
		{
			// The float overload includes max. The int overload below excludes it.
			return UnityEngine.Random.Range(min, max);
		}

		/// <summary>
		/// Returns an integer value that is the specified range
		/// </summary>
		/// <param name='min'>
		/// Minimum.
		/// </param>
		/// <param name='max'>
		/// Max.
		/// </param>
		public int Range(int min, int max)
		{
			return UnityEngine.Random.Range(min, max);
		}
	}
}
