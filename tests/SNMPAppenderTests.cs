using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Monitoring.ApplicationMonitor.Tests
{
  /// <summary>
  /// Runs the tests of a class in the order of their names.
  /// </summary>
  public class ByNameOrderer : ITestCaseOrderer
  {
      public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
      {
          return testCases.OrderBy(t => t.TestMethod.Method.Name);
      }
  }

  /// <summary>
  /// The agent of stubs/snmp-agent, started once a test asks for it and ended by its pid, and
  /// Mono's local event log in a folder of its own.
  /// </summary>
  public class AgentFixture : IDisposable
  {
      public readonly string SetsFile = Path.GetTempFileName();
      public readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      private Process agent;

      public AgentFixture()
      {
          Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
      }

      public void Start()
      {
          if (agent != null)
          {
              return;
          }
          string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/snmp-agent");
          agent = Process.Start("sh", script + " " + SetsFile);
          // Ready once udp port 161 (hex 00A1) is bound.
          Until(() => File.ReadAllText("/proc/net/udp").Contains(":00A1 "));
      }

      /// <summary>
      /// Holds the agent still (SIGSTOP) or lets it go on (SIGCONT).
      /// </summary>
      public void Hold(bool hold)
      {
          Process.Start("kill", (hold ? "-STOP " : "-CONT ") + agent.Id).WaitForExit();
      }

      public void Dispose()
      {
          if (agent != null)
          {
              agent.Kill();
              agent.WaitForExit();
          }
      }

      public static void Until(Func<bool> condition)
      {
          Stopwatch waited = Stopwatch.StartNew();
          while (!condition())
          {
              Assert.True(waited.ElapsedMilliseconds < 15000, "timed out");
              Thread.Sleep(50);
          }
      }

      public string[] Sets()
      {
          return File.ReadAllLines(SetsFile);
      }

      public int EventLogEntries(string text)
      {
          return !Directory.Exists(EventLogFolder) ? 0 :
              Directory.GetFiles(EventLogFolder, "*", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains(text));
      }
  }

  /// <summary>
  /// Through the SNMPAppender that log4net builds from App.config. The worker and its stop flag
  /// are static, so the names set the order: no agent first, the stop last.
  /// </summary>
  [TestCaseOrderer("Monitoring.ApplicationMonitor.Tests.ByNameOrderer", "ApplicationMonitor.Tests")]
  public class SNMPAppenderTests : IClassFixture<AgentFixture>
  {
      private const string Prefix = ".1.3.6.1.8072.9999.9999.0.";
      private readonly AgentFixture fixture;
      private readonly ILog monitor = LogManager.GetLogger("Monitor");

      public SNMPAppenderTests(AgentFixture fixture)
      {
          this.fixture = fixture;
      }

      /// <summary>
      /// Logs the lines, then a matching one, and returns what reached the agent until that one.
      /// </summary>
      private string[] SetsAfter(params string[] lines)
      {
          fixture.Start();
          int before = fixture.Sets().Length;
          foreach (string line in lines.Concat(new[] { "Shop|end|SaveOrder|201|1" }))
          {
              monitor.Info(line);
          }
          AgentFixture.Until(() => fixture.Sets().Skip(before).Contains(Prefix + "7 integer 1"));
          return fixture.Sets().Skip(before).ToArray();
      }

      [Fact]
      public void Step1_AgentThatDoesNotAnswerIsReported()
      {
          new MonitorEvent("Shop").Log("r1", "SaveOrder", 201);
          AgentFixture.Until(() => fixture.EventLogEntries("Unhandled Exception in SNMP Appender Worker Thread") == 1);
      }

      [Fact]
      public void Step2_MatchingLatencyReachesAgent()
      {
          fixture.Start();
          MonitorEvent monitorEvent = new MonitorEvent("Shop");
          Thread.Sleep(30);
          monitorEvent.Log("r2", "SAVEORDER", 201);
          AgentFixture.Until(() => fixture.Sets().Length == 1);
          string[] set = fixture.Sets()[0].Split(' ');
          Assert.Equal(Prefix + "7", set[0]);
          Assert.Equal("integer", set[1]);
          Assert.InRange(int.Parse(set[2]), 30, 5000);
      }

      [Fact]
      public void Step3_UnmatchedOrShortLineIsNotSent()
      {
          Assert.Equal(new[] { Prefix + "7 integer 1" }, SetsAfter("Shop|r3|SaveOrder|200|12", "Shop|r3|GetUser|201|12", "Shop|r3|SaveOrder|201"));
      }

      [Fact]
      public void Step4_StatusOrLatencyThatIsNoNumberIsNotSent()
      {
          Assert.Equal(new[] { Prefix + "7 integer 1" }, SetsAfter("Shop|r4|Ping|abc|12", "Shop|r4|SaveOrder|201|abc"));
      }

      [Fact]
      public void Step5_BurstReachesAgentWhole()
      {
          fixture.Start();
          int before = fixture.Sets().Length;
          // The worker is still waiting on the agent for the first when the others are queued.
          fixture.Hold(true);
          for (int i = 0; i < 3; i++)
          {
              new MonitorEvent("Shop").Log("r5", "SaveOrder", 201);
          }
          fixture.Hold(false);
          AgentFixture.Until(() => fixture.Sets().Length == before + 3);
      }

      [Fact]
      public void Step6_RequestStopEndsWorker()
      {
          const string Terminating = "SNMP Appender: Worker Thread Terminating Gracefully.";
          int before = fixture.EventLogEntries(Terminating);
          LogManager.GetRepository().GetAppenders().OfType<SNMPAppender>().Single().RequestStop();
          AgentFixture.Until(() => fixture.EventLogEntries(Terminating) == before + 1);

          // The start, with an event log that can't be written (its folder is a file), still ends
          // well once it has stopped its worker.
          ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/bin/Debug/net48/Example.exe"));
          start.UseShellExecute = false;
          start.RedirectStandardInput = true;
          start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + fixture.SetsFile;
          using (Process example = Process.Start(start))
          {
              example.StandardInput.WriteLine("r6 Ping 0 1");
              example.StandardInput.Close();
              example.WaitForExit();
              Assert.Equal(0, example.ExitCode);
          }
      }
  }
}
