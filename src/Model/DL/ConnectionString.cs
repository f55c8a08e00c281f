/*
 * Builds and reads connection strings kept as one stored text. One constructor composes the text
 * from separate settings for SQL Server or Access, another takes text as given, and a third copies
 * an existing one with a new catalog. Each property reads its value back out of that text by
 * regular expression, so a key missing from the text yields an empty string, false or 0 rather
 * than an error.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlExecNet.Model.DL
{
    class ConnectionString
    {
        string m_sConnectionString;

        public ConnectionString(string connectionString)
        {
            m_sConnectionString = connectionString;
        }

        /// <summary>
        /// Only the two DBMS cases are handled; any other value leaves the stored text null.
        /// </summary>
        public ConnectionString(DBMS dbms, string server, string database, string username, string password, bool useIntegratedSecurity, int timeout)
        {
            switch (dbms)
            {
                case DBMS.MSSQLServer:
                    // With integrated security the user name and password are left out, and the
                    // flag is written as "True", which the IntegratedSecurity property parses
                    // back.
                    if (useIntegratedSecurity)
                    {
                        m_sConnectionString = string.Format("Persist Security Info=False;Initial Catalog={0};Connect Timeout={1};Data Source={2};Integrated Security={3};",
                            database.Trim(), timeout.ToString(), server.Trim(), useIntegratedSecurity.ToString());
                    }
                    else
                    {
                        // Every value is trimmed, so a password with leading or trailing spaces
                        // loses them.
                        m_sConnectionString = string.Format("Persist Security Info=False;User ID={0};Password={1};Initial Catalog={2};Connect Timeout={3};Data Source={4};"
                            , username.Trim(), password.Trim(), database.Trim(), timeout.ToString(), server.Trim());
                    }
                    break;
                case DBMS.MSAccess:
                    string sProvider = string.Empty;
                    // The provider is chosen by file extension, ignoring case: "data.mdb" or
                    // "DATA.MDB" gets Jet 4.0, while ".accdb" or any other extension gets ACE
                    // 12.0; the file path becomes the Data Source.
                    if (Path.GetExtension(server).ToLower() == ".mdb")
                    {
                        sProvider = "Microsoft.Jet.OLEDB.4.0";
                    }
                    else
                    {
                        sProvider = "Microsoft.ACE.OLEDB.12.0";
                    }
                    m_sConnectionString = string.Format("Provider={0};Data Source={1};", sProvider, server.Trim());
                    break;
            }
        }

        /// <summary>
        /// Copies the source text and then replaces its Initial Catalog value; if the text has no
        /// Initial Catalog key, as in an Access string, nothing is replaced.
        /// </summary>
        public ConnectionString(ConnectionString connectionString, string database)
        {
            m_sConnectionString = connectionString.FullConnectionString;
            this.Database = database;
        }

        public override string ToString()
        {
            return m_sConnectionString;
        }

        public string FullConnectionString { get { return m_sConnectionString; } }

        public Boolean IntegratedSecurity
        {
            get
            {
                bool bValue = false;
                // bool.TryParse ignores case, so "true" or "True" reads as true, and anything
                // else, including an absent key, reads as false.
                if (bool.TryParse(GetConnectionStringValue("Integrated Security"), out bValue))
                    return bValue;
                else
                    return false;
            }
        }

        public string Server
        {
            get
            {
                // For an Access string this is the database file path.
                return GetConnectionStringValue("Data Source");
            }
        }

        public string Database
        {
            get
            {
                return GetConnectionStringValue("Initial Catalog");
            }
            set
            {
                SetConnectionStringValue("Initial Catalog", value);
            }
        }

        public int Timeout
        {
            get
            {
                int iValue = 0;
                // A missing or non-numeric value reads as 0.
                if (int.TryParse(GetConnectionStringValue("Connect Timeout"), out iValue))
                    return iValue;
                else
                    return 0;
            }
        }

        public string Password
        {
            get
            {
                return GetConnectionStringValue("Password");
            }
        }

        public string Username
        {
            get
            {
                return GetConnectionStringValue("User ID");
            }
        }

        // get value for specified key from connection string
        string GetConnectionStringValue(string key)
        {
            // Matches the text (one or more characters) after "key=" up to the next ';'; an
            // empty value gives "". The key needs at least one preceding character, so a key at
            // the very start is never found. Keys are not escaped, and a trailing key without ';'
            // is not matched.
            var match = Regex.Match(m_sConnectionString, @"(?<=^.+(" + key + @"=))[^;]+(?=(;))");
            return match.Value;
        }

        // set new value for key
        void SetConnectionStringValue(string key, string value)
        {
            // string to replace; the old value is escaped, so characters such as '(' match as text
            var search = string.Format(@"(^|;)({0}={1})(;|$)", key, Regex.Escape(GetConnectionStringValue(key)));
            // new string replacement
            var replace = string.Format(@";{0}={1};", key, value);
            // replace old value with new value
            m_sConnectionString = Regex.Replace(m_sConnectionString, search, replace);
        }
    }
}
