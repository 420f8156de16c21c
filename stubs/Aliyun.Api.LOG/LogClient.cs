// Stand-in for the log service's client: no service is reached. The end point names a folder on this
// machine, with one file a store (<endPoint>/<project>/<logstore>.jsonl) and one JSON line an item.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Aliyun.Api.LOG.Data;
using Aliyun.Api.LOG.Request;
using Aliyun.Api.LOG.Response;

namespace Aliyun.Api.LOG
{
	public class LogClient
	{
		readonly string _Folder;

		// The keys are not checked: no service stands behind them.
		public LogClient(string endPoint, string accessKeyId, string accessKey)
		{
			_Folder = endPoint;
		}

		public int ConnectionTimeout { get; set; }
		public int ReadWriteTimeout { get; set; }

		record StoredItem(uint Time, string Topic, string Source, List<KeyValuePair<string, string>> Contents);

		string StoreFile(string project, string logstore) => Path.Combine(_Folder, project, logstore + ".jsonl");

		public PutLogsResponse PutLogs(PutLogsRequest request)
		{
			var file = StoreFile(request.Project, request.Logstore);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.AppendAllLines(file, request.LogItems.Select(x =>
				JsonSerializer.Serialize(new StoredItem(x.Time, request.Topic, request.Source, x.Contents))));
			return new PutLogsResponse();
		}

		public GetLogsResponse GetLogs(GetLogsRequest request)
		{
			var file = StoreFile(request.Project, request.Logstore);
			if (!File.Exists(file))
				throw new InvalidOperationException($"LogStoreNotExist: logstore {request.Logstore} does not exist in project {request.Project}");

			var items = File.ReadLines(file).Select(x => JsonSerializer.Deserialize<StoredItem>(x))
				.Where(x => request.From <= x.Time && x.Time < request.To)
				.Where(x => request.Topic == null || x.Topic == request.Topic)
				.Where(x => Matches(x.Contents, request.Query?.Trim()))
				.OrderBy(x => x.Time).ToList();
			if (request.Reverse) items.Reverse();

			var logs = items.Skip(request.Offset).Take(request.Lines)
				.Select(x => new QueriedLog { Contents = x.Contents }).ToList();
			return new GetLogsResponse { Logs = logs, Count = logs.Count };
		}

		// An empty query or "*" matches every item, "key:value" an item whose field has that value,
		// and any other text an item with a value that contains it.
		static bool Matches(List<KeyValuePair<string, string>> contents, string query)
		{
			if (string.IsNullOrEmpty(query) || query == "*") return true;
			var colon = query.IndexOf(':');
			if (colon > 0)
			{
				var key = query.Substring(0, colon).Trim();
				var value = query.Substring(colon + 1).Trim();
				return contents.Any(x => x.Key == key && x.Value == value);
			}
			return contents.Any(x => x.Value != null && x.Value.Contains(query));
		}
	}
}
