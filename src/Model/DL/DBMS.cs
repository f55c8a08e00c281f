namespace SqlExecNet.Model.DL
{
    /// <summary>
    /// Obtém ou define qual banco de dados que a conexão se conectará.
    /// </summary>
    public enum DBMS
    {
        /// <summary>
        /// Obtém ou define que o banco que se conectará será o Microsoft SQL Server.
        /// </summary>
        MSSQLServer,

        /// <summary>
        /// Obtém ou define que o banco que se conectará será a Microsoft Access.
        /// </summary>
        MSAccess
    }
}
