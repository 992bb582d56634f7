/*
 * Writes one Info entry per monitored call through the log4net logger named Monitor, which the
 * static constructor configures once from the application's XML configuration. Event also sets
 * five thread context properties that layouts can use.
 */
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace Monitoring.ApplicationMonitor
{
  internal static class Logger
  {
      private static readonly ILog logger;

      static Logger()
      {

          logger = LogManager.GetLogger("Monitor");
          XmlConfigurator.Configure();
      }

      public static void Event(
          string application,
          string requestId,
          string method,
          int status,
          int responseTime)
      {
          log4net.ThreadContext.Properties["application"] = application;
          log4net.ThreadContext.Properties["requestId"] = requestId;
          log4net.ThreadContext.Properties["method"] = method;
          log4net.ThreadContext.Properties["status"] = status;
          log4net.ThreadContext.Properties["responseTime"] = responseTime;
          // SNMPAppender.Append reads this field order back: index 2 is the method, 3 the status
          // and 4 the response time.
          logger.InfoFormat("{0}|{1}|{2}|{3}|{4}", application, requestId, method, status, responseTime);
      }
  }
}
