/*
 * Exercises Favorites, which loads favorites.xml when constructed, saves ConnectionData entries
 * under an upper-cased key and deletes them by key. After each change a fresh Favorites is built,
 * which proves the change reached the file and not only the in-memory Items. The constructor seeds
 * an empty favorites element, and Dispose returns to the previous directory and removes the
 * folder.
 */
using System;
using System.IO;
using SqlExecNet.Model.CL;
using SqlExecNet.Model.DL;
using Xunit;

namespace SqlExecNet.Tests
{
    /// <summary>
    /// Favorites reads favorites.xml from the current folder, so each test works in a folder of
    /// its own.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class FavoritesTests : IDisposable
    {
        private readonly string m_previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// The hyphen-free GUID makes the folder unique per test, since xUnit builds a new class
        /// instance for each test.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "favorites-" + Guid.NewGuid().ToString("N"));

        public FavoritesTests()
        {
            Directory.CreateDirectory(m_folder);
            File.WriteAllText(Path.Combine(m_folder, "favorites.xml"), "<favorites />");
            Directory.SetCurrentDirectory(m_folder);
        }

        public void Dispose()
        {
            // The folder is left first, so it is no longer the current directory when it is
            // deleted with its contents.
            Directory.SetCurrentDirectory(m_previousDirectory);
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void SaveReadBackAndDelete()
        {
            var sqlServer = new ConnectionData { Server = "srv01", Database = "sales", Username = "sa", Timeout = 15 };
            var access = new ConnectionData { DBMS = DBMS.MSAccess, Server = "/data/shop.mdb" };

            string sqlKey = new Favorites().SaveItem(sqlServer);
            string accessKey = new Favorites().SaveItem(access);

            // The SQL Server key is the Message_DBOnServer resource formatted with the database
            // and then the server, both upper-cased. The Access key is just the upper-cased file
            // path.
            Assert.Equal(string.Format(Properties.Resources.Message_DBOnServer, "SALES", "SRV01"), sqlKey);
            Assert.Equal("/DATA/SHOP.MDB", accessKey);
            var read = new Favorites();
            Assert.Equal(2, read.Items.Count);
            Assert.Equal("sales", read.Items[sqlKey].Database);
            Assert.Equal(15, read.Items[sqlKey].Timeout);
            Assert.Equal(DBMS.MSAccess, read.Items[accessKey].DBMS);

            read.DeleteItem(sqlKey);

            // After the delete, only the Access entry is left in a freshly loaded list.
            Assert.Equal(new[] { accessKey }, new Favorites().Items.Keys);
        }

        [Fact]
        public void WithoutAFileTheListStartsEmptyAndTheFirstSaveMakesIt()
        {
            // Removing the seeded file checks that a missing file gives an empty list, not an
            // error, and that the first SaveItem creates the file.
            File.Delete(Path.Combine(m_folder, "favorites.xml"));

            var favorites = new Favorites();
            Assert.Empty(favorites.Items);
            string key = favorites.SaveItem(new ConnectionData { Server = "srv01", Database = "sales" });

            Assert.Equal(new[] { key }, new Favorites().Items.Keys);
        }

        [Fact]
        public void SavingTheSameConnectionTwiceKeepsOneEntry()
        {
            var favorites = new Favorites();
            string key = favorites.SaveItem(new ConnectionData { Server = "srv01", Database = "sales", Timeout = 15 });

            // The same server and database with a different timeout gives the same key, so the
            // entry is overwritten: one item, with timeout 20.
            Assert.Equal(key, favorites.SaveItem(new ConnectionData { Server = "srv01", Database = "sales", Timeout = 20 }));

            var read = new Favorites();
            Assert.Single(read.Items);
            Assert.Equal(20, read.Items[key].Timeout);
        }
    }
}
