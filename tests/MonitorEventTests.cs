/*
 * Checks that MonitorEvent.Log writes to the "Monitor" logger one pipe-joined line of name,
 * request, method, status and elapsed milliseconds, plus matching properties, reading each result
 * from the configured MemoryAppender.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Monitoring.ApplicationMonitor.Tests
{
  public class MonitorEventTests
  {
      private static LoggingEvent LastEvent()
      {
          MemoryAppender memory = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
          // PopAllEvents also clears the appender, so each call sees only events logged since the
          // last one.
          return memory.PopAllEvents().Last();
      }

      [Fact]
      public void LogWritesTimedLineAndPropertiesToMonitorLogger()
      {
          MonitorEvent monitorEvent = new MonitorEvent("Shop");
          // The sleep makes 50 ms the lower bound checked below.
          Thread.Sleep(50);
          monitorEvent.Log("r1", "GetUser", 200);

          LoggingEvent logged = LastEvent();
          Assert.Equal("Monitor", logged.LoggerName);
          int responseTime = (int)logged.Properties["responseTime"];
          Assert.InRange(responseTime, 50, 5000);
          Assert.Equal("Shop|r1|GetUser|200|" + responseTime, logged.RenderedMessage);
          Assert.Equal("GetUser", logged.Properties["method"]);
          Assert.Equal(200, logged.Properties["status"]);

          new MonitorEvent("Shop").Log();
          // Called with no arguments, request and method come out as "Unknown" and status as 42.
          Assert.Matches(@"^Shop\|Unknown\|Unknown\|42\|\d+$", LastEvent().RenderedMessage);
      }
  }
}
