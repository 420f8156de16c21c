/*
 * Queries logs back out of an Aliyun Log Service store and turns the results into key/value
 * dictionaries. Each `Do` call resolves settings from `IALiCloudBasicSettings` (falling back to
 * `DefaultALiCloudBasicSettings`), builds a fresh `LogClient` and issues one `GetLogs` request.
 * `DoGetList` pages through a result set by calling `Do` repeatedly with moving offsets. The
 * string overloads parse their times with `DateTimeFormatString` under the invariant culture and
 * then defer to the `DateTime` overloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aliyun.Api.LOG;
using Aliyun.Api.LOG.Common.Utilities;
using Aliyun.Api.LOG.Data;
using Aliyun.Api.LOG.Request;
using Aliyun.Api.LOG.Response;
using HSFrameWork.Common;
using GLib;
using HSFrameWork.Interface.IOC;

namespace HSFrameWork.AliLog {
    public static class Downloader {
        public const string DateTimeFormatString = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Times must match "yyyy-MM-dd HH:mm:ss" exactly, or `ParseExact` throws
        /// `FormatException`.
        /// </summary>
        public static List<QueriedLog> DoGetList(string store, string start, string end, string query, int page,
            int pageSize, bool reverse)
        {
            var cult = CultureInfo.InvariantCulture;
            return DoGetList(store, DateTime.ParseExact(start, DateTimeFormatString, cult),
                DateTime.ParseExact(end, DateTimeFormatString, cult), query, page, pageSize, reverse);
        }

        /// <summary>
        /// Fetches page `page` (zero-based) of `pageSize` rows in requests of at most 100 rows
        /// each. For example, page 2 with pageSize 250 asks for offset 500 (100 rows), then 600
        /// (100), then 700 (50). The loop stops once `pageSize` rows are collected or a response
        /// reports fewer than 100.
        /// </summary>
        public static List<QueriedLog> DoGetList(string store, DateTime start, DateTime end,
            string query, int page, int pageSize, bool reverse)
        {
            var logs = new List<QueriedLog>();

            for (int i = 0; i < pageSize;) {
                var res = Do(store, start, end, query, i + page * pageSize,
                    Math.Min(100, pageSize - i), reverse);
                logs.AddRange(res.Logs);
                i += res.Logs.Count;

                // A short response means the query has run out of rows, so there is no further
                // request.
                if (res.Count < 100) {
                    break;
                }
            }

            return logs;
        }

        public static GetLogsResponse Do(string store, string start, string end, string query,
            int offset, int lines, bool reverse)
        {
            var cult = CultureInfo.InvariantCulture;
            return Do(store, DateTime.ParseExact(start, DateTimeFormatString, cult),
                DateTime.ParseExact(end, DateTimeFormatString, cult), query, offset, lines, reverse);
        }

        /// <summary>
        /// A null `store` falls back to the configured `LogStore`. A new client is created per
        /// call, with both timeouts set to 10000. The request is wrapped in an `ExeTimer` scope
        /// labelled with the query and written through `Console.WriteLine`.
        /// </summary>
        public static GetLogsResponse Do(string store, DateTime start, DateTime end,
            string query, int offset, int lines, bool reverse)
        {
            var config= The<IALiCloudBasicSettings>.May ?? new DefaultALiCloudBasicSettings();
            var client = new LogClient(config.EndPoint,
                config.AccesskeyId, config.AccessKey);
            client.ConnectionTimeout = client.ReadWriteTimeout = 10000;

            using (ExeTimer.GetFullIndent(query, Console.WriteLine)) {
                return client.GetLogs(new GetLogsRequest(
                    config.Project, store??config.LogStore,
                    DateUtils.TimeSpan(start), 
                    DateUtils.TimeSpan(end), 
                    null,query, lines, offset, reverse));
            }
        }

        /// <summary>
        /// Flattens each log's contents into a dictionary. A log carrying the same key twice makes
        /// `ToDictionary` throw `ArgumentException`.
        /// </summary>
        public static List<Dictionary<string, string>> ToDictList(this GetLogsResponse response)
        {
            return response.Logs.Select(x => x.Contents.ToDictionary(y => y.Key, y => y.Value)).ToList();
        }

        public static List<Dictionary<string, string>> ToDictList(this List<QueriedLog> logs)
        {
            return logs.Select(x => x.Contents.ToDictionary(y => y.Key, y => y.Value)).ToList();
        }
    }
}
