namespace SqlExecNet.Model.DL
{
    /// <summary>
    /// Object types of DDL from the database.
    /// </summary>
    public enum DDLObjectTypes
    {
        /// <summary>
        /// Table.
        /// </summary>
        Table,

        /// <summary>
        /// View.
        /// </summary>
        View,

        /// <summary>
        /// Stored Procedure.
        /// </summary>
        StoredProcedure,

        /// <summary>
        /// Trigger.
        /// </summary>
        Trigger
    }
}
