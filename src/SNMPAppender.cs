/*
 * Turns log4net events whose rendered message has the pipe-separated
 * application|requestId|method|status|responseTime form into SNMP v1 Set requests. Append runs on
 * the logging thread and parses the method and status. It finds the first configured
 * SNMPAppenderMethod whose name and status match, then queues that entry's OID with the response
 * time. Append also starts a single static background worker when none is running. The worker
 * resolves the agent to its first IPv4 address and, each time the shared event is signalled, sends
 * every queued item as an Integer32. The queue, event, worker and stop flag are static, so every
 * instance of the appender shares them.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using log4net;
using log4net.Appender;
using log4net.Config;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace Monitoring.ApplicationMonitor
{
  public class SNMPAppender : AppenderSkeleton
  {
      /// <summary>
      /// One queued send: the OID suffix and the latency value that becomes the Integer32.
      /// </summary>
      private class WorkerContext
      {
          public string oid;
          public int latency;

          public WorkerContext(string oid, int latency)
          {
              this.oid = oid;
              this.latency = latency;
          }
      }

      /// <summary>
      /// Agent and community are copied when the worker starts, so later changes to Agent or
      /// Community do not reach a running worker.
      /// </summary>
      private class SNMPConfig
      {
          public string agent;
          public string community;

          public SNMPConfig(string agent, string community)
          {
              this.agent = agent;
              this.community = community;
          }
      }

      static Thread Worker;
      /// <summary>
      /// Starts unsignalled; Append sets it after each enqueue, and RequestStop sets it to wake the
      /// worker.
      /// </summary>
      private static AutoResetEvent WorkerEvent = new AutoResetEvent(false);
      private static Queue WorkerQueue = Queue.Synchronized(new Queue());
      /// <summary>
      /// Each matched entry's Oid is appended to this prefix, so an Oid of "5" is sent as the
      /// prefix followed by 5.
      /// </summary>
      private static string FENDALIO_OID = "1.3.6.1.8072.9999.9999.0.";

      /// <summary>
      /// Tell the SNMP Appender thread to stop gracefully
      /// </summary>
      public void RequestStop()
      {
          if ((Worker != null) && (Worker.IsAlive))
          {
              // The flag is set before the signal so that the woken worker sees it when it checks
              // its loop condition after draining the queue.
              shouldStop = true;
              WorkerEvent.Set();
          }
      }


      private string oid;

      private string agent;

      public string Agent
      {
          get { return agent; }
          set { agent = value; }
      }

      private string community;

      public string Community
      {
          get { return community; }
          set { community = value; }
      }

      private List<SNMPAppenderMethod> listMethods = new List<SNMPAppenderMethod>();

      /// <summary>
      /// Order of addition matters, since Append uses the first entry whose name and status match.
      /// </summary>
      public void AddMethod(SNMPAppenderMethod method)
      {
          listMethods.Add(method);
      }

      // Must be Static
      private static volatile bool shouldStop;

      protected override void Append(log4net.Core.LoggingEvent loggingEvent)
      {
          try
          {
              // A new worker starts on first use and again whenever the previous one has ended,
              // for example after a stop or a failed lookup.
              if ((Worker == null) || (!Worker.IsAlive))
              {
                  // A stop asked of an earlier worker does not hold for the new one.
                  shouldStop = false;
                  Worker = new Thread(new ParameterizedThreadStart(WorkerThread));
                  Worker.IsBackground = true;
                  Worker.Start(new SNMPConfig(agent, community));
              }

              // Parse message into components
              string message = loggingEvent.RenderedMessage;
              // Messages with fewer than five fields are ignored.
              string[] messageParts = message.Split('|');
              if ((messageParts == null) || (messageParts.Length < 5))
              {
                  return;
              }

              // Get the method name and status code
              string methodName = messageParts[2].ToLower();
              int status = -1;
              // TryParse sets the out value to 0 on failure, so a status that fails to parse is set
              // back to -1.
              if (!int.TryParse(messageParts[3], out status))
              {
                  status = -1;
              }
              // Negative or unparsable statuses are dropped; for "a|r|get|abc|12" the status
              // becomes -1 and nothing is sent.
              if (status < 0)
              {
                  return;
              }

              // See if we have a matching method+status in our defined OID list
              oid = null;
              if (listMethods.Count > 0)
              {
                  foreach (SNMPAppenderMethod method in listMethods)
                  {
                      // Both sides are lowercased, so an event for GET with status 200 matches an
                      // entry with Name "get" and Status 200 but not one with Status 404.
                      if (((method.Name.ToLower() == methodName) && (method.Status == status)))
                      {
                          oid = method.Oid;
                          break;
                      }
                  }
              }

              // if no luck, bail outta' here
              if ((oid == null) || (oid.Trim() == String.Empty))
              {
                  // Nothing is sent when no entry matches or the matched Oid is blank.
                  return;
              }


              // otherwise send a message
              int latency = -1;
              if (!int.TryParse(messageParts[4], out latency))
              {
                  latency = -1;
              }
              // Latency follows the same -1 rule as status, so a negative or non-numeric response
              // time is not sent.
              if (latency < 0)
              {
                  return;
              }
              // The item is enqueued before the signal so that the woken worker finds it.
              WorkerQueue.Enqueue(new WorkerContext(oid, latency));
              WorkerEvent.Set();
          }
          catch (Exception ex)
          {
              // Failures are written to the Windows event log instead of reaching the code that
              // logged.
              WriteToEventLog("Application Monitor", "Application", "Unhandled Exception in SNMP Appender: " + ex.ToString(), EventLogEntryType.Error);
          }
      }

      private static void WorkerThread(object param)
      {
          WorkerContext wc = null;
          try
          {
              SNMPConfig c = (SNMPConfig)param;
              string agent = c.agent;
              string community = c.community;

              // The agent is resolved once per worker; with no IPv4 address the worker returns,
              // and the next Append starts another.
              IPHostEntry hostEntry = Dns.GetHostEntry(agent);
              IPEndPoint ep = null;
              foreach (IPAddress address in hostEntry.AddressList)
              {
                  if ((address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                  {
                      // Port 161 is the standard SNMP agent port.
                      ep = new IPEndPoint(address, 161);
                      break;
                  }
              }
              if (ep == null)
              {
                  return;
              }

              while (!shouldStop)
              {
                  // AutoResetEvent signals do not add up, so every item queued before the worker
                  // wakes is sent before it waits again.
                  WorkerEvent.WaitOne();
                  while (WorkerQueue.Count > 0)
                  {
                      wc = (WorkerContext)WorkerQueue.Dequeue();
                      List<Variable> vList = new List<Variable>();
                      Variable v = new Variable(new ObjectIdentifier(FENDALIO_OID + wc.oid), new Integer32(wc.latency));
                      vList.Add(v);
                      // Sends one variable per request with a 5000 ms timeout; an exception ends
                      // the worker and leaves any remaining items queued for the next worker.
                      Messenger.Set(
                          VersionCode.V1,
                          ep,
                          new OctetString(community),
                          vList,
                          5000);
                  }
              }
          }
          catch (Exception ex)
          {
              WriteToEventLog("Application Monitor", "Application", "Unhandled Exception in SNMP Appender Worker Thread: " + ex.ToString(), EventLogEntryType.Error);
          }
          finally
          {
              // Runs on every exit: a stop, an unresolved agent or an exception.
              WriteToEventLog("Application Monitor", "Application", "SNMP Appender: Worker Thread Terminating Gracefully.", EventLogEntryType.Information);
          }
      }

      private static void WriteToEventLog(string applicationName, string logName, string message, EventLogEntryType logLevel)
      {
          // Creating an event source normally needs administrative rights; a failure to write is
          // dropped, since it would end the whole process when thrown on the worker thread.
          try
          {
              if (!EventLog.SourceExists(applicationName))
              {
                  EventLog.CreateEventSource(applicationName, logName);
              }
              EventLog.WriteEntry(applicationName, message, logLevel);
          }
          catch (Exception)
          {
          }
      }

  }
}
