/*
 * Read-only description of one table column, holding the name, provider type name, size and
 * primary-key flag set once in the constructor and exposed through getters.
 */
namespace SqlExecNet.Model.DL
{
    internal class DataColumnInfo
    {
        private string m_sName;
        private string m_sType;
        private int m_iSize;
        private bool m_bPrimaryKey;

        internal DataColumnInfo(string name, string type, int size, bool primaryKey)
        {
            m_sName = name;
            m_sType = type;
            m_iSize = size;
            m_bPrimaryKey = primaryKey;
        }

        internal string Name
        { 
            get
            {
                return m_sName;
            }
        }

        internal string Type
        {
            get
            {
                return m_sType;
            }
        }

        /// <summary>
        /// Zero when the provider reports no maximum character length, as for non-text Access
        /// columns.
        /// </summary>
        internal int Size
        {
            get
            {
                return m_iSize;
            }
        }

        internal bool PrimaryKey
        {
            get
            {
                return m_bPrimaryKey;
            }
        }
    }
}
