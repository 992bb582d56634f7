using log4net;
using Monitoring.ApplicationMonitor;
using System;
using System.Linq;
using System.Threading;

namespace Example
{
  /// <summary>
  /// Reads lines "requestId method status milliseconds" from standard input and logs each as one
  /// timed request, the sleep standing in for the request's work.
  /// </summary>
  public static class Program
  {
      public static void Main()
      {
          string line;
          while ((line = Console.ReadLine()) != null)
          {
              string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
              if (fields.Length < 4)
              {
                  continue;
              }
              MonitorEvent monitorEvent = new MonitorEvent("Shop");
              Thread.Sleep(int.Parse(fields[3]));
              monitorEvent.Log(fields[0], fields[1], int.Parse(fields[2]));
          }

          // Give the sender a moment, then end its worker thread.
          Thread.Sleep(1000);
          foreach (SNMPAppender appender in LogManager.GetRepository().GetAppenders().OfType<SNMPAppender>())
          {
              appender.RequestStop();
          }
      }
  }
}
