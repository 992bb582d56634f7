/*
 * Maps one method name and status code to an OID suffix, which SNMPAppender uses to decide whether
 * a logged call is sent and under which OID. Name and Oid start as null and Status starts as zero.
 */
using Microsoft.Win32;

namespace Monitoring.ApplicationMonitor
{
    public class SNMPAppenderMethod
    {
        public SNMPAppenderMethod()
        {
            name = null;
            status = 0;
            oid = null;
        }

        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private int status;

        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        private string oid;

        public string Oid
        {
            get { return oid; }
            set { oid = value; }
        }
    }
}
