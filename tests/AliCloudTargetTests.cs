/*
 * Runs the AliCloud NLog target end to end against the file-backed LogClient. Each test builds its
 * own logger from XML, writes events, and reads the store back through Downloader. The constructor
 * registers settings whose end point is a new temp folder, so each test writes its own store
 * files. Dispose resets every static switch the tests touch, clears the booter store and both
 * registrations, and deletes the folder. These resets matter because the switches and the registry
 * are process-wide, which is also why parallel runs are disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GLib;
using HSFrameWork.AliLog;
using HSFrameWork.Common;
using HSFrameWork.Interface.IOC;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Inner;
using NLog.Time;
using Xunit;

// The tests share the target's static switches and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSFrameWork.AliLog.Tests
{
	public class AliCloudTargetTests : IDisposable
	{
		/// <summary>
		/// Keeps the default settings but moves the end point to the test's temp folder, which the
		/// client uses as the root of its store files.
		/// </summary>
		class TestSettings : DefaultALiCloudBasicSettings
		{
			readonly string _Folder;
			public TestSettings(string folder) { _Folder = folder; }
			public override string EndPoint => _Folder;
		}

		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh folder.
		/// </summary>
		readonly string _Folder = Directory.CreateTempSubdirectory().FullName;

		public AliCloudTargetTests()
		{
			// NLog's clock is static, so it is set again before each logger is built.
			TimeSource.Current = new AccurateLocalTimeSource();
			Container.Register<IALiCloudBasicSettings>(new TestSettings(_Folder));
		}

		public void Dispose()
		{
			// Puts the switches back to their declared defaults, so a test that turned on Fake,
			// Suspended or a failure trigger does not leak into the next one.
			ALiCloudLogTargetV1Config.Fake = ALiCloudLogTargetV1Config.Suspended = ALiCloudLogTargetV1Config.EnableWriteLog = false;
			ALiCloudLogTargetV1Config.PostExceptionFile = null;
			ALiCloudLogTargetDevTrigger.EnumPutLogException = false;
			// Clears the store override that BooterStoreAndFixedSourceAgentTagTheItems sets.
			AliCloudLogBasicBooter.Do(null, null);
			Container.Register<IALiCloudBasicSettings>(null);
			Container.Register<IALiCloudLogSourceAgent>(null);
			Directory.Delete(_Folder, true);
		}

		// A new target, made by NLog from a configuration that lists the extension.
		static Logger NewLogger(string attributes = "")
		{
			// throwExceptions makes configuration errors fail the test. The extension entry lets
			// NLog find the AliCloud type, and the doubled braces yield the layout ${message}.
			// Attributes such as logStoreUD='other' are spliced into the target element.
			var xml = "<nlog throwExceptions='true'><extensions><add assembly='HSFrameWork.AliLog'/></extensions>" +
				$"<targets><target name='ali' type='AliCloud' layout='${{message}}' {attributes}/></targets>" +
				"<rules><logger name='*' minlevel='Trace' writeTo='ali'/></rules></nlog>";
			// A separate LogFactory on each call gives a new target, not one shared through
			// LogManager.
			return new LogFactory(XmlLoggingConfiguration.CreateFromXmlString(xml)).GetLogger("test");
		}

		static List<Dictionary<string, string>> Read(string store = null, string query = "", int pageSize = 5000, bool reverse = false)
		{
			// Queries from one minute before now to one minute after, starting at page 0.
			// ToDictList turns each log's fields into a dictionary, such as x["msg"].
			return Downloader.DoGetList(store, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), query, 0, pageSize, reverse).ToDictList();
		}

		[Fact]
		public void SendsEachMessageAsAnItemAndDropsBlankOnes()
		{
			var logger = NewLogger();
			logger.Info("one");
			// LogWithKey.FromLegacy gives no pairs for a blank message, and the test expects no
			// item for it.
			logger.Info(" ");
			logger.Warn("two");
			var items = Read();
			Assert.Equal(new[] { "one", "two" }, items.Select(x => x["msg"]));
			Assert.Equal(new[] { "Info", "Warn" }, items.Select(x => x["loglevel"]));
			foreach (var key in new[] { "logger", "app", "sysuser", "logtime" })
				Assert.All(items, x => Assert.True(x[key].Visible(), key));
			Assert.True(int.Parse(items[0]["seq"]) < int.Parse(items[1]["seq"]));
			// NLog hears back from each event, in Fake mode too.
			var target = logger.Factory.Configuration.FindTargetByName("ali");
			var continued = new List<Exception>();
			target.WriteAsyncLogEvent(LogEventInfo.Create(LogLevel.Info, "test", "three").WithContinuation(continued.Add));
			// Fake is set after "three", so only "four" is dropped, yet both continuations must
			// still get null.
			ALiCloudLogTargetV1Config.Fake = true;
			target.WriteAsyncLogEvent(LogEventInfo.Create(LogLevel.Info, "test", "four").WithContinuation(continued.Add));
			Assert.Equal(new Exception[] { null, null }, continued);
		}

		[Fact]
		public void LogStoreUDInTheConfigurationChoosesTheStore()
		{
			// The item has to land in the store named other, not in the default store.
			NewLogger("logStoreUD='other'").Info("elsewhere");
			Assert.Equal("elsewhere", Read("other").Single()["msg"]);
		}

		[Fact]
		public void FailedPostIsKeptWithItsErrorRowAndSentFirstOncePostsWork()
		{
			var logger = NewLogger();
			// Makes each post throw. With PostExceptionFile set, the failure writes its exception
			// text to post.txt.
			ALiCloudLogTargetDevTrigger.EnumPutLogException = true;
			ALiCloudLogTargetV1Config.PostExceptionFile = Path.Combine(_Folder, "post.txt");
			logger.Info("held");
			Assert.Contains("相逢何必曾相识", File.ReadAllText(ALiCloudLogTargetV1Config.PostExceptionFile));
			ALiCloudLogTargetDevTrigger.EnumPutLogException = false;
			logger.Info("new");
			var items = Read();
			// Error rows come from logger ALiLog and map to their level, the others to their
			// message. So the held item goes out first, then its error row, then the new message.
			Assert.Equal(new[] { "held", "Error", "new" }, items.Select(x => x["logger"] == "ALiLog" ? x["loglevel"] : x["msg"]));
			Assert.Contains("第1次提交失败", items[1]["msg"]);
		}

		[Fact]
		public void SuspendedHoldsBatchesAndFakeDropsEvents()
		{
			var logger = NewLogger();
			ALiCloudLogTargetV1Config.Fake = true;
			logger.Info("dropped");
			ALiCloudLogTargetV1Config.Fake = false;
			ALiCloudLogTargetV1Config.Suspended = true;
			// While posting is suspended, no store file exists yet, so Read fails on the client's
			// missing-store check.
			logger.Info("a");
			logger.Info("b");
			Assert.ThrowsAny<Exception>(() => Read());
			ALiCloudLogTargetV1Config.Suspended = false;
			// The next write after lifting the suspension must post a, b and c in order.
			logger.Info("c");
			Assert.Equal(new[] { "a", "b", "c" }, Read().Select(x => x["msg"]));
		}

		[Fact]
		public void WriteLogListsTheNewestHundredPostsWithTheirResult()
		{
			var logger = NewLogger();
			ALiCloudLogTargetV1Config.EnableWriteLog = true;
			for (int i = 0; i < 100; i++) logger.Info("ok");
			ALiCloudLogTargetDevTrigger.EnumPutLogException = true;
			logger.Info("fails");
			var output = new List<string>();
			ALiCloudLogTargetV1.DumpWriteLog(output.Add);
			// The third output line holds the rows, separated by CRLF. 101 posts give 100 rows, so
			// only the newest hundred are kept. The first 99 end with the success word and the
			// last one with the failure word.
			var rows = output[2].Split("\r\n");
			Assert.Equal(100, rows.Length);
			Assert.All(rows.Take(99), x => Assert.EndsWith("\t1\t成功", x));
			Assert.EndsWith("\t1\t失败", rows[99]);
		}

		[Fact]
		public void BooterStoreAndFixedSourceAgentTagTheItems()
		{
			AliCloudLogBasicBooter.Do("booted", "unused");
			// The first argument becomes the item's user and the second its app.
			Container.Register<IALiCloudLogSourceAgent>(new FixedAliCloudLogSourceAgent("player", "game"));
			NewLogger().Info("tagged");
			var item = Read().Single();
			Assert.Equal(("game", "player"), (item["app"], item["user"]));
			// The store holds a single line here, so the whole file parses as one JSON item. Its
			// Topic is the app and its Source is the user.
			var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(_Folder, "YOUR_PROJECT", "booted.jsonl"))).RootElement;
			Assert.Equal(("game", "player"), (stored.GetProperty("Topic").GetString(), stored.GetProperty("Source").GetString()));
		}

		[Fact]
		public void DownloaderPagesReversesAndQueries()
		{
			var logger = NewLogger();
			for (int i = 0; i < 250; i++) logger.Info("m" + i);
			var all = Enumerable.Range(0, 250).Select(i => "m" + i).ToList();
			// A page size of 250 returns every item in write order, and reverse returns them
			// newest first.
			Assert.Equal(all, Read(pageSize: 250).Select(x => x["msg"]));
			Assert.Equal(Enumerable.Reverse(all), Read(pageSize: 250, reverse: true).Select(x => x["msg"]));
			// The key:value query compares whole values, so m70 through m79 do not match m7.
			Assert.Equal("m7", Read(query: "msg:m7").Single()["msg"]);
			var from = DateTime.Now.AddMinutes(-1).ToString(Downloader.DateTimeFormatString);
			var to = DateTime.Now.AddMinutes(1).ToString(Downloader.DateTimeFormatString);
			// The overload with string bounds parses them in DateTimeFormatString. Page 1 with
			// size 100 is expected to give m100 through m199.
			var page1 = Downloader.DoGetList(null, from, to, "", 1, 100, false).ToDictList();
			Assert.Equal(all.Skip(100).Take(100), page1.Select(x => x["msg"]));
			// A date without its time part does not fit the format and throws FormatException.
			Assert.Throws<FormatException>(() => Downloader.DoGetList(null, "2026-12-13", to, "", 0, 10, false));
		}

		[Fact]
		public void WhilePostsFailABatchHolds4095ItemsAndTheOldestGoesFirst()
		{
			var logger = NewLogger();
			ALiCloudLogTargetDevTrigger.EnumPutLogException = true;
			// Each failed write adds its event and an error row, so the 2048th fills the first batch.
			for (int i = 0; i < 2050; i++) logger.Info("held");
			ALiCloudLogTargetDevTrigger.EnumPutLogException = false;
			logger.Info("last");
			var items = Read();
			// sendseq tags the batch an item was posted in. The test expects two batches, with the
			// first holding 4095 items.
			var batches = items.Select(x => x["sendseq"]).Distinct().ToList();
			Assert.Equal(2, batches.Count);
			Assert.Equal(4095, items.TakeWhile(x => x["sendseq"] == batches[0]).Count());
			// The item before the last must be "last", and the final item must be the row whose
			// message begins with the asserted text.
			Assert.Equal("last", items[^2]["msg"]);
			Assert.StartsWith("需要连续提交 2 批记录", items[^1]["msg"]);
		}
	}
}
