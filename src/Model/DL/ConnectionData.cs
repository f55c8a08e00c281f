/*
 * Carries connection settings as plain properties. A new instance targets Microsoft SQL Server
 * with empty rather than null text fields, a timeout of 60 and integrated security off.
 */
using System;

namespace SqlExecNet.Model.DL
{
    public class ConnectionData
    {
        const int DEFAULT_TIMEOUT = 60;

        public ConnectionData()
        {
            this.DBMS = DBMS.MSSQLServer;
            this.Server = string.Empty;
            this.Database = string.Empty;
            this.Timeout = DEFAULT_TIMEOUT;
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.IntegratedSecurity = false;
        }

        public DBMS DBMS { get; set; }
        public String Server { get; set; }
        public String Database { get; set; }
        public int Timeout { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
        public Boolean IntegratedSecurity { get; set; }
    }
}
