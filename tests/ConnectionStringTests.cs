/*
 * Checks how ConnectionString normalises what it is given. Server and database lose surrounding
 * spaces, and integrated security clears username and password. An Access file picks its OLE DB
 * provider from its extension, and the copy constructor replaces only the database. The last two
 * tests cover one-character and empty databases: these must still read back exactly and be
 * replaceable with MASTER.
 */
using SqlExecNet.Model.DL;
using Xunit;

namespace SqlExecNet.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void SqlServerWithSqlLogin()
        {
            // Server and database are padded with spaces to check that surrounding whitespace is
            // trimmed; username and password are not padded, so trimming of those is not asserted
            // here.
            var cs = new ConnectionString(DBMS.MSSQLServer, " srv01 ", " sales ", "sa", "secret", false, 30);

            Assert.Equal("srv01", cs.Server);
            Assert.Equal("sales", cs.Database);
            Assert.Equal("sa", cs.Username);
            Assert.Equal("secret", cs.Password);
            Assert.Equal(30, cs.Timeout);
            Assert.False(cs.IntegratedSecurity);
        }

        [Fact]
        public void SqlServerWithIntegratedSecurity()
        {
            var cs = new ConnectionString(DBMS.MSSQLServer, "srv01", "sales", "sa", "secret", true, 30);

            Assert.True(cs.IntegratedSecurity);
            Assert.Equal("sales", cs.Database);
            // With integrated security on, the supplied login and password are dropped and read
            // back as empty strings, not null.
            Assert.Equal(string.Empty, cs.Username);
            Assert.Equal(string.Empty, cs.Password);
        }

        /// <summary>
        /// ".MDB" maps to Jet even in upper case, and ".accdb" maps to ACE. For Access the file
        /// path doubles as Server, and the full string carries only provider and data source.
        /// </summary>
        [Theory]
        [InlineData(@"C:\data\shop.MDB", "Microsoft.Jet.OLEDB.4.0")]
        [InlineData(@"C:\data\shop.accdb", "Microsoft.ACE.OLEDB.12.0")]
        public void AccessProviderFollowsTheFileExtension(string file, string provider)
        {
            var cs = new ConnectionString(DBMS.MSAccess, file, string.Empty, string.Empty, string.Empty, false, 60);

            Assert.Equal("Provider=" + provider + ";Data Source=" + file + ";", cs.FullConnectionString);
            Assert.Equal(file, cs.Server);
        }

        [Fact]
        public void CopyPointedAtAnotherDatabaseKeepsTheRest()
        {
            var cs = new ConnectionString(DBMS.MSSQLServer, "srv01", "sales", "sa", "secret", false, 30);

            // The copy constructor takes an existing instance and a new database name.
            var master = new ConnectionString(cs, "MASTER");

            Assert.Equal("MASTER", master.Database);
            Assert.Equal("srv01", master.Server);
            Assert.Equal("sa", master.Username);
            Assert.Equal("secret", master.Password);
            Assert.Equal(30, master.Timeout);
            // The source instance still holds "sales", so making the copy leaves the original
            // untouched.
            Assert.Equal("sales", cs.Database);
        }

        [Fact]
        public void OneCharacterValuesReadBackAndAreSwapped()
        {
            // A one-character database and a single-digit timeout are the shortest non-empty
            // values; both must read back unchanged, and the database must still be replaceable.
            var cs = new ConnectionString(DBMS.MSSQLServer, "srv01", "a", "sa", "secret", false, 5);

            Assert.Equal("a", cs.Database);
            Assert.Equal(5, cs.Timeout);
            Assert.Equal("MASTER", new ConnectionString(cs, "MASTER").Database);
        }

        [Fact]
        public void EmptyDatabaseReadsEmptyAndIsSwapped()
        {
            // An empty database must read back as string.Empty, and the copy must still take
            // MASTER.
            var cs = new ConnectionString(DBMS.MSSQLServer, "srv01", "", "sa", "secret", false, 30);

            Assert.Equal(string.Empty, cs.Database);
            Assert.Equal("MASTER", new ConnectionString(cs, "MASTER").Database);
        }
    }
}
