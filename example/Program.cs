using System;
using System.Linq;
using HSFrameWork.AliLog;
using NLog;

// Logs each argument through the AliCloud target that NLog.config declares, then reads the store back.
var started = DateTime.Now;
var logger = LogManager.GetCurrentClassLogger();
foreach (var arg in args) logger.Info(arg);

var logs = Downloader.DoGetList(null, started, DateTime.Now.AddSeconds(1), "", 0, 1000, false);
foreach (var log in logs.ToDictList()) Console.WriteLine(string.Join(" ", log.Select(x => $"{x.Key}={x.Value}")));
LogManager.Shutdown();
