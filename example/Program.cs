// A host application using trackR: it records two events through Application Insights,
// with the instrumentation key given as its first argument.
using System;
using System.Threading;
using Microsoft.R.trackR;

Logger.Create();
var logger = Logger.Instance();
logger.GlobalProperties["host"] = "example";
// Without a first argument this throws IndexOutOfRangeException before any event is recorded.
logger.RegisterApplicationInsightsRecorder(args[0]);

var started = new Event { Name = "SessionStarted" };
started.AddProperty("os", () => Environment.OSVersion.Platform.ToString());
logger.RecordEvent(started);

var opened = new Event { Name = "FileOpened" };
opened.AddProperty("extension", () => ".R");
logger.RecordEvent(opened);

// the logger works its queue once a second
Thread.Sleep(2500);
// Destroy shuts every registered recorder down, as the tests check.
Logger.Destroy();
