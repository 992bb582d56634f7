using Monitoring.ApplicationMonitor;
using System;

namespace Monitoring.ApplicationMonitor
{
  /// <summary>
  /// Starts timing on construction, so the reported time runs from creation until the first Log
  /// call.
  /// </summary>
  public class MonitorEvent
  {
      public string Application { get; set; }
      public string RequestId { get; set; }
      public string Method { get; set; }
      public int Status { get; set; }

      private System.Diagnostics.Stopwatch sw;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="application">Name of application</param>
      public MonitorEvent(string application)
      {
          Application = application;
          RequestId = "Unknown";
          Method = "Unknown";
          // Placeholder status used by the parameterless Log overload when Status is never set.
          Status = 42;

          sw = new System.Diagnostics.Stopwatch();
          sw.Start();

      }

      /// <summary>
      /// Method to log event of report
      /// </summary>
      /// <param name="requestId">ID of request</param>
      /// <param name="method">Method/API Name</param>
      /// <param name="status">HttpStatus Code</param>
      public void Log(string requestId, string method, int status)
      {
          // The stopwatch is never restarted, so a second Log call reports the same elapsed time
          // as the first.
          sw.Stop();
          // Elapsed time is rounded to whole milliseconds, e.g. 12.6 ms is logged as 13.
          Monitoring.ApplicationMonitor.Logger.Event(Application, requestId, method, status, (int)Math.Round(sw.Elapsed.TotalMilliseconds));

      }

      /// <summary>
      /// Overloader to log method event with default requestID
      /// </summary>
      /// <param name="method"></param>
      /// <param name="status"></param>
      public void Log(string method, int status)
      {
          // The overloads fill missing arguments from the properties, which default to "Unknown".
          Log(RequestId, method, status);
      }

      /// <summary>
      /// Overloader to log event with defauls requestId and method name
      /// </summary>
      /// <param name="status"></param>
      public void Log(int status)
      {
          Log(RequestId, Method, status);
      }

      /// <summary>
      /// Overloader to log event with defauls requestId, method name, and status
      /// </summary>
      public void Log()
      {
          Log(RequestId, Method, Status);
      }

  }
}
