// Stand-in for the log service's client: the request, response and data types that the callers use.
using System;
using System.Collections.Generic;

namespace Aliyun.Api.LOG.Common.Utilities
{
	public static class DateUtils
	{
		// An unspecified or local time is taken as local.
		public static uint TimeSpan(DateTime time) => (uint)((DateTimeOffset)time).ToUnixTimeSeconds();

		public static DateTime ToBJTime(DateTime time) => time.ToUniversalTime().AddHours(8);
	}
}

namespace Aliyun.Api.LOG.Data
{
	public class LogItem
	{
		public uint Time { get; set; }
		public List<KeyValuePair<string, string>> Contents { get; } = new List<KeyValuePair<string, string>>();

		public void PushBack(string key, string value) => Contents.Add(new KeyValuePair<string, string>(key, value));
	}

	public class QueriedLog
	{
		public List<KeyValuePair<string, string>> Contents { get; set; }
	}
}

namespace Aliyun.Api.LOG.Request
{
	using Aliyun.Api.LOG.Data;

	public class PutLogsRequest
	{
		public string Project { get; set; }
		public string Logstore { get; set; }
		public string Topic { get; set; }
		public string Source { get; set; }
		public List<LogItem> LogItems { get; set; }
	}

	public record GetLogsRequest(string Project, string Logstore, uint From, uint To, string Topic, string Query,
		int Lines, int Offset, bool Reverse);
}

namespace Aliyun.Api.LOG.Response
{
	using Aliyun.Api.LOG.Data;

	public class PutLogsResponse
	{
	}

	public class GetLogsResponse
	{
		public List<QueriedLog> Logs { get; set; }
		public int Count { get; set; }
	}
}
