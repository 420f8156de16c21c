/*
 * An NLog target that renders events into Aliyun `LogItem`s and posts them with `PutLogs`. Events
 * are packed into `PutLogsRequest` batches of at most 4095 items. `_LogRequests` holds the batches
 * newest-first at index 0, and posting goes from the end, so older batches are sent first. A
 * failed post leaves its batch and every newer batch in place, and they are retried on the next
 * `Write`. Each item is enriched with the device id, the time since the class was loaded, memory
 * use, sequence numbers and the source agent's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aliyun.Api.LOG;
using Aliyun.Api.LOG.Common.Utilities;
using Aliyun.Api.LOG.Data;
using Aliyun.Api.LOG.Request;
using HSFrameWork.AliLog;
using HSFrameWork.Common;
using HSFrameWork.Interface.IOC;
using HSFrameWork.LogBoard;
using NLog.Common;
using NLog.Targets.Inner;
using GLib;

namespace NLog.Targets
{
	/// <summary>
	/// 阿里云日志
	/// </summary>
	[Target("AliCloud")]
	public class ALiCloudLogTargetV1 : TargetWithLayout
	{
		/// <summary>
		/// The client is created on the first write that sets this flag, not in the constructor.
		/// </summary>
		readonly     InterlockedFlag _FirstWrite = new InterlockedFlag();
		private static IHSPlatformSupport _HSPlatformSupport;
		private static Queue<WriteLog>    _WriteLog;
		private const int LIMIT_LOG_COUNT = 4095;

		private string _CurrentMonoMemUse;
		private LogClient _LogClient;
		/// <summary>
		/// Set once in the static constructor, in UTC. It is the origin of the "exeage" fields.
		/// </summary>
		private static readonly DateTime _Birthday;
		private static readonly string _DeviceId;

		public  class WriteLog
		{
			public bool PostLocal;
			public DateTime Time;
			public int LogCount;

			public bool Success;
			public WriteLog(bool postLocal, DateTime time, int logCount, bool success)
			{
				PostLocal = postLocal;
				Time = time;
				LogCount = logCount;
				Success = success;
			}
		}

		class PutLogsRequestEx
		{
			public readonly PutLogsRequest Value;
			/// <summary>
			/// Zero-based number drawn from a static counter shared by all target instances. The
			/// first batch ever created gets 0.
			/// </summary>
			public readonly int SeqId;
			/// <summary>
			/// Counts post attempts, including failed ones, and is reported in the failure item.
			/// </summary>
			public int PostCount;
			static int _SendSeq = 0;

			public PutLogsRequestEx(PutLogsRequest v)
			{
				Value = v;
				SeqId = System.Threading.Interlocked.Increment(ref _SendSeq) - 1;
			}
		}

		private List<PutLogsRequestEx> _LogRequests = new List<PutLogsRequestEx>();
		private IALiCloudLogSourceAgent _Source = The<IALiCloudLogSourceAgent>.May??new DefaultALiCloudLogSourceAgent();

		static        ALiCloudLogTargetV1()
		{
			_HSPlatformSupport = Container.TryResolve<IHSPlatformSupport>();
			 _WriteLog=new Queue<WriteLog>(100);
			_Birthday = DateTime.UtcNow;
			_DeviceId = PlatformAware.DeviceId;
		}

		/// <summary>
		/// Copies the settings once, so later changes to config or overrides do not reach an
		/// existing target.
		/// </summary>
		public ALiCloudLogTargetV1()
		{
			AliLogHelper.AliCloudLogTargetEverRunned=true;
			HSFrameWork.Common.Inner.GoolgeProtobufCooker.ColdBind();
			var config = The<IALiCloudBasicSettings>.May?? new DefaultALiCloudBasicSettings();

			EndPoint = config.EndPoint;
			AccesskeyId = config.AccesskeyId;
			AccessKey = config.AccessKey;
			Project = config.Project;
			LogStoreDefault = config.LogStore;
			SysUserName = PlatformAware.SysUser;
		}
		readonly string EndPoint;
		readonly string AccesskeyId;
		readonly string AccessKey;
		public readonly string Project;
		readonly string LogStoreDefault;
		readonly string SysUserName;
		[System.ComponentModel.DefaultValue("")]
		public string LogStoreUD { get; set; }

		/// <summary>
		/// A `LogStoreUD` value from the target configuration, when `Visible`, takes precedence
		/// over the store copied at construction.
		/// </summary>
		public string LogStoreUsing => LogStoreUD.Visible() ? LogStoreUD : LogStoreDefault;

		protected override void InitializeTarget()
		{
			base.InitializeTarget();
			Mini.Info("阿里云日志V20200421 [{0}] 使用了LogStore [{1}], DeviceID=[ {2} ], HSFV=[{3} {4}], OS=[{5}]",
				Name,
				LogStoreUsing,
				_DeviceId,
				_HSPlatformSupport?.HSShortVersion??"NA",
				_HSPlatformSupport?.HSVersion??"NA",_Source.OS);
		}



		protected override void Write(AsyncLogEventInfo logEvent)
		{
			this.Write((IList<AsyncLogEventInfo>)new[] { logEvent });
		}
		[Obsolete("Instead override Write(IList<AsyncLogEventInfo> logEvents. Marked obsolete on NLog 4.5")]
		protected override void Write(AsyncLogEventInfo[] logEvents)
		{
			this.Write((IList<AsyncLogEventInfo>)logEvents);
		}

		/// <summary>
		/// Per-instance counter, incremented for every item built across all batches. It becomes
		/// the "seq" field.
		/// </summary>
		private int            _LogSeq;

		/// <summary>
		/// Prints one row per recorded post: kind, local time, item count and, for posts, the
		/// result.
		/// </summary>
		public static void DumpWriteLog(Action<string> output)
		{
			output($"InternalLogUsingMini: {ALiCloudLogTargetV1Config.InternalLogUsingMini}");
			output("PostExceptionFile: "+ALiCloudLogTargetV1Config.PostExceptionFile);
			output(_WriteLog.Select(x=>$"{(x.PostLocal?"Post":"Local")}\t{x.Time:yyyy/MM/dd HH:mm:ss.fff}\t{x.LogCount}\t{(x.PostLocal?(x.Success?"成功":"失败"):"")}").ToList().JoinC("\r\n"));
		}


		/// <summary>
		/// Starts a new batch when none exists or the newest holds 4095 items. Topic and Source are
		/// fixed when the batch is created. A message that `CreateLogItem` rejects is dropped, but
		/// a batch opened for it stays.
		/// </summary>
		private void AddLogItem(DateTime timeStamp, string logger, string level, string msg)
		{
			if ( _LogRequests.Count == 0 || _LogRequests[0].Value.LogItems.Count >= LIMIT_LOG_COUNT)
			{
				_LogRequests.Insert(0, new PutLogsRequestEx(new PutLogsRequest() { Project = Project, Logstore =  LogStoreUsing, Topic = _Source.ApplicationName??"",Source = _Source.UserName??"", LogItems = new List<LogItem>() }));
			}

			var item = CreateLogItem(_LogRequests[0].SeqId, timeStamp, logger, level, msg);
			if (item != null) _LogRequests[0].Value.LogItems.Add(item);
		}
		private void AddLogEvents(IList<AsyncLogEventInfo> logEvents)
		{
			foreach(var logEvent in logEvents)
			{
				AddLogItem(logEvent.LogEvent.TimeStamp, logEvent.LogEvent.LoggerName, logEvent.LogEvent.Level+"", RenderLogEvent(Layout, logEvent.LogEvent));
			}

		}

		protected override void Write(IList<AsyncLogEventInfo> logEvents)
		{
			// In Fake mode events are discarded before being counted. Every event is reported as
			// written, also when its batch is held for a retry.
			if (ALiCloudLogTargetV1Config.Fake) { foreach (var logEvent in logEvents) logEvent.Continuation(null); return; }
			// Counted on every call, including calls with an empty list.
			AliLogHelper.PostCount++;
			if (logEvents.Count<=0) return;
			// Must run before `AddLogEvents`: it creates the client and takes the memory figure
			// stamped on every item built in this call.
			BeforeAddEvents();
			AddLogEvents(logEvents);
			PostLogEvents();
			// Continuations run after the post attempt, whatever its outcome.
			foreach (var logEvent in logEvents) logEvent.Continuation(null);
		}

		private void BeforeAddEvents()
		{
			if (_FirstWrite.TrySetFlag())
			{
				_LogClient = new LogClient(EndPoint, AccesskeyId, AccessKey);
				_LogClient.ConnectionTimeout= _LogClient.ReadWriteTimeout=10000;
			}

			_CurrentMonoMemUse = System.GC.GetTotalMemory(false).ToM().ToString("0.0");
		}

		private void PostLogEvents()
		{
			// Returns at once when there is nothing queued beyond one empty batch.
			if (_LogRequests.Count == 1 && !(_LogRequests[_LogRequests.Count-1].Value.LogItems.Count>0)) return;
			// When a backlog exists, a debug item listing the pending SeqIds is added to the
			// newest batch, so it goes out with the backlog.
			if (_LogRequests.Count >1)			AddLogItem(DateTime.UtcNow, "ALiLog", "Debug", $"需要连续提交 {_LogRequests.Count} 批记录: [{_LogRequests.Select(x => x.SeqId.ToString()).JoinC(", ")}]");
			// Posts the oldest batch first. For example, with batches #3 and #5 queued, #3 is sent
			// and removed, then #5. On the first failure, or on an empty batch, the loop stops and
			// the rest wait for the next `Write`.
			while (_LogRequests.Count > 0)
			{
				if (!(_LogRequests[_LogRequests.Count - 1].Value.LogItems.Count > 0)) return;
				if (!PostLogRequest(_LogRequests[_LogRequests.Count - 1])) return;
				_LogRequests.RemoveAt(_LogRequests.Count - 1);
			}

		}

		private bool PostLogRequest(PutLogsRequestEx putLogsRequest)
		{
			// While suspended nothing is posted, and batches keep accumulating in `_LogRequests`.
			if (ALiCloudLogTargetV1Config.Suspended) return false;
			// _WriteLog keeps the newest 100 posts: the oldest row makes room for the one below.
			if (ALiCloudLogTargetV1Config.EnableWriteLog && _WriteLog.Count >= 100) _WriteLog.Dequeue();

			try
			{
				putLogsRequest.PostCount++;
				// Development switch that forces the failure path before any network call.
				if (ALiCloudLogTargetDevTrigger.EnumPutLogException) throw new Exception("相逢何必曾相识");
				_LogClient.PutLogs(putLogsRequest.Value);
              
                if (ALiCloudLogTargetV1Config.EnableWriteLog)   _WriteLog.Enqueue(new WriteLog(true, DateTime.Now, putLogsRequest.Value.LogItems.Count,
					true));
                if (ALiCloudLogTargetV1Config.InternalLogUsingMini) Mini.Info("ALiYunLog PutLog成功, {0}个日志。", putLogsRequest.Value.LogItems.Count);
				
				return true;
			}
			catch (Exception ex)
			{
				var file = ALiCloudLogTargetV1Config.PostExceptionFile;
				// The exception text overwrites this file, and any error writing it is passed to
				// `Mini.EatException`.
				if (file != null) Mini.EatException(() => file.WriteAllText(ex.ToString()));

               if (ALiCloudLogTargetV1Config.EnableWriteLog) _WriteLog.Enqueue(new WriteLog(true, DateTime.Now, putLogsRequest.Value.LogItems.Count,
					false));

                if (ALiCloudLogTargetV1Config.InternalLogUsingMini)
                    Mini.Warn("ALiYunLog Seq#{0} PutLogs错误, {1}个日志会延迟重试。{2}", putLogsRequest.SeqId, putLogsRequest.Value.LogItems.Count, ex.ToString());
                // The error is recorded as an item in the newest batch. When that is the failed
                // batch itself, the error travels with its retry.
                AddLogItem(DateTime.UtcNow, "ALiLog", "Error", $"{ex.ToString()}..ම..Seq#{putLogsRequest.SeqId} 第{putLogsRequest.PostCount}次提交失败, {putLogsRequest.Value.LogItems.Count} 条记录。ඉ");
			}

			return false;
		}



		/// <summary>
		/// Returns null when `LogWithKey.FromLegacy` gives no pairs, and the message is then
		/// dropped. Fixed fields come first, followed by the message's pairs in reverse list order.
		/// </summary>
		private LogItem CreateLogItem(int sendSeq, DateTime timeStamp, string logger, string level, string msg)
		{
			var kv = LogWithKey.FromLegacy(msg);
			if (kv == null || kv.Count == 0) return null;

			var item = new LogItem() { Time = DateUtils.TimeSpan(timeStamp) };

			if (_DeviceId != null) item.PushBack("deviceid", _DeviceId);
			// `timeStamp` is converted to UTC to match `_Birthday`. An event 90.7 seconds after
			// class load gives "exeageint" = "90", because the cast truncates.
			var t = timeStamp.ToUniversalTime() - _Birthday;
			item.PushBack("exeage", t.FormatTimeSpanShort());
			item.PushBack("exeageint", ((int)t.TotalSeconds).ToString());
			item.PushBack("mem", _CurrentMonoMemUse);
			item.PushBack("sendseq", sendSeq.ToString());
			item.PushBack("seq", _LogSeq++.ToString());
			item.PushBack("logtime", DateUtils.ToBJTime(timeStamp).ToString("yyyy/MM/dd HH:mm:ss.fff"));
			item.PushBack("logger", logger);
			item.PushBack("loglevel", level);
			if (_Source.OS.Visible()) item.PushBack("os", _Source.OS);
			if (_Source.ApplicationName.Visible()) item.PushBack("app", _Source.ApplicationName??"");
			if (_Source.UserName.Visible()) item.PushBack("user", _Source.UserName??"");
			item.PushBack("sysuser", SysUserName);

			for (int i = kv.Count - 1; i >= 0; i--) item.PushBack(kv[i].Key, kv[i].Value);

			return item;
		}
	}
}
