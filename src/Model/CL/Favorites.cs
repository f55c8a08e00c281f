using SqlExecNet.Model.DL;
using SqlExecNet.Properties;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SqlExecNet.Model.CL
{
    /// <summary>
    /// Saved connections, keyed by display text and stored in favorites.xml in the current
    /// directory.
    /// </summary>
    public class Favorites
    {
        private Dictionary<string, ConnectionData> m_dicFavorites;

        #region Constructors

        /// <summary>
        /// Construtor padrão.
        /// </summary>
        public Favorites()
        {
            this.m_dicFavorites = new Dictionary<string, ConnectionData>();
            this.LoadItems();
        }

        #endregion // Constructors

        #region Protected/Private Methods

        /// <summary>
        /// Carrega os itens salvos.
        /// </summary>
        private void LoadItems()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Without a file yet there is nothing to load; Save creates it. An existing file must
            // have a root element, otherwise Load throws and construction fails.
            if (!File.Exists(this.ConfigFilePath))
                return;
            xmlDoc.Load(this.ConfigFilePath);
            XmlNodeList xmlNodes = xmlDoc.GetElementsByTagName("favorite");
            foreach (XmlNode curNode in xmlNodes)
            {
                XmlSerializer xml = new XmlSerializer(typeof(ConnectionData));
                // Each favorite element holds a ConnectionData serialized as XML text inside its
                // InnerText.
                ConnectionData connectionData = (ConnectionData)xml.Deserialize(new StringReader(curNode.InnerText));
                string key = curNode.Attributes["key"].Value;
                // When a key appears twice, the later entry replaces the earlier one instead of
                // throwing.
                if (m_dicFavorites.ContainsKey(key))
                {
                    m_dicFavorites.Remove(key);
                }
                m_dicFavorites.Add(key, connectionData);
            }
        }

        /// <summary>
        /// Salva os itens no arquivo.
        /// </summary>
        private void Save()
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (File.Exists(this.ConfigFilePath))
                xmlDoc.Load(this.ConfigFilePath);
            else
                xmlDoc.AppendChild(xmlDoc.CreateElement("favorites"));
            // The root element is cleared and rewritten from the dictionary, so the file always
            // mirrors memory.
            xmlDoc.DocumentElement.RemoveAll();
            foreach (KeyValuePair<string, ConnectionData> curFavorite in this.m_dicFavorites)
            {
                XmlSerializer xml = new XmlSerializer(typeof(ConnectionData));
                StringBuilder buffer = new StringBuilder();
                xml.Serialize(new StringWriter(buffer), curFavorite.Value);
                XmlElement newElement = xmlDoc.CreateElement("favorite");
                newElement.InnerText = buffer.ToString();
                XmlAttribute attributeKey = xmlDoc.CreateAttribute("key");
                attributeKey.Value = curFavorite.Key;
                newElement.Attributes.Append(attributeKey);
                xmlDoc.DocumentElement.AppendChild(newElement);
            }
            xmlDoc.Save(this.ConfigFilePath);
        }

        #endregion // Protected/Private Methods

        #region Public Methods

        /// <summary>
        /// Função para salvar um item na configuração.
        /// </summary>
        /// <param name="connectionData">Os dados da conexão.</param>
        /// <returns>Retorna a chave dos favoritos.</returns>
        public string SaveItem(ConnectionData connectionData)
        {
            string key = string.Empty;
            switch (connectionData.DBMS)
            {
                case DBMS.MSSQLServer:
                    // For SQL Server, the key combines the upper-cased database and server names;
                    // other DBMS values use only the upper-cased server.
                    key = string.Format(Resources.Message_DBOnServer, connectionData.Database.ToUpper(), connectionData.Server.ToUpper());
                    break;
                case DBMS.MSAccess:
                    key = string.Format(connectionData.Server.ToUpper());
                    break;
                default:
                    key = string.Format(connectionData.Server.ToUpper());
                    break;
            }
            // Saving a key that is already present replaces the earlier entry, as LoadItems does.
            this.m_dicFavorites[key] = connectionData;
            this.Save();
            // Reloading after save keeps memory in step with exactly what was written.
            this.LoadItems();
            return key;
        }

        /// <summary>
        /// Função para deletar um item na configuração.
        /// </summary>
        /// <param name="key">A chave dos favoritos.</param>
        public void DeleteItem(string key)
        {
            this.m_dicFavorites.Remove(key);
            this.Save();
            this.LoadItems();
        }

        #endregion // Public Methods

        #region Properties

        /// <summary>
        /// Os ConnectionData salvos.
        /// </summary>
        public Dictionary<string, ConnectionData> Items
        {
            get { return this.m_dicFavorites; }
        }

        /// <summary>
        /// Caminho para o arquivo de configuração.
        /// </summary>
        private string ConfigFilePath
        {
            get
            {
                // The path depends on the current directory, not on the executable's location.
                return Path.Combine(Directory.GetCurrentDirectory(), "favorites.xml");
            }
        }

        #endregion // Properties
    }
}
