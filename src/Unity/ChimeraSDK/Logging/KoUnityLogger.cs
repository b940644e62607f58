/*
 * Mirrors SDK log events into the Unity console and keeps each logged entry in two in-memory
 * lists: one per category, and one in arrival order returned for "All". The static constructor
 * hooks the KoLogger events. Install unhooks first, so repeated calls never subscribe twice.
 * Exceptions go only to the console and are not stored.
 */
using System.Collections.Generic;
using Chimera.Core;

namespace Chimera.Unity
{
	public static class KoUnityLogger
	{
		public const string ALL = "All";
		public const string UNCATEGORIZED = "Uncategorized";

		static List<string> categories = new List<string>();

		static LinkedList<KoLogger.LogEntry> orderedLogs = new LinkedList<KoLogger.LogEntry>();
		static Dictionary<string, LinkedList<KoLogger.LogEntry>> logs = new Dictionary<string, LinkedList<KoLogger.LogEntry>>();

		static KoUnityLogger()
		{
			Install();
		}

		public static void Install()
		{
			Uninstall();

			KoLogger.onLog += Log;
			KoLogger.onLogWarning += LogWarning;
			KoLogger.onLogError += LogError;
			KoLogger.onLogException += LogException;
		}

		public static void Uninstall()
		{
			KoLogger.onLog -= Log;
			KoLogger.onLogWarning -= LogWarning;
			KoLogger.onLogError -= LogError;
			KoLogger.onLogException -= LogException;
		}

		public static void Log(KoLogger.LogEntry logEntry)
		{
			var logList = GetLogList(logEntry.category);
			logList.AddLast(logEntry);
			orderedLogs.AddLast(logEntry);
			UnityEngine.Debug.Log(logEntry.message);
		}

		public static void LogWarning(KoLogger.LogEntry logEntry)
		{
			var logList = GetLogList(logEntry.category);
			logList.AddLast(logEntry);
			orderedLogs.AddLast(logEntry);
			UnityEngine.Debug.LogWarning(logEntry.message);
		}

		public static void LogError(KoLogger.LogEntry logEntry)
		{
			var logList = GetLogList(logEntry.category);
			logList.AddLast(logEntry);
			orderedLogs.AddLast(logEntry);
			UnityEngine.Debug.LogError(logEntry.message);
		}

		public static void LogException(System.Exception exception)
		{
			UnityEngine.Debug.LogException(exception);
		}

		/// <summary>
		/// An unseen category gets an empty list and is added to the category list, so a lookup
		/// alone makes it appear in GetCategories. Asking for "All" returns the ordered list
		/// instead.
		/// </summary>
		public static LinkedList<KoLogger.LogEntry> GetLogList(string category)
		{
			LinkedList<KoLogger.LogEntry> logList = null;
			if (category == ALL)
			{
				logList = orderedLogs;
			}
			else
			{
				if (!categories.Contains(category))
				{
					categories.Add(category);
				}

				if (!logs.TryGetValue(category, out logList))
				{
					logList = logs[category] = new LinkedList<KoLogger.LogEntry>();
				}
			}
			return logList;
		}

		/// <summary>
		/// Clears all of the existing logs.
		/// </summary>
		public static void Clear()
		{
			logs.Clear();
			orderedLogs.Clear();
			categories.Clear();

			categories.Add(ALL);
			categories.Add(UNCATEGORIZED);
		}

		public static string[] GetCategories()
		{
			return categories.ToArray();
		}

		/// <summary>
		/// Empties that category's list but keeps the category registered. Its entries remain in
		/// the ordered "All" list.
		/// </summary>
		public static void RemoveLogsFromCategory(string category)
		{
			if (logs.ContainsKey(category))
			{
				logs[category].Clear();
			}
		}
	}
}
