using System;
using SqlExecNet.Model;

namespace SqlExecNet.Design
{
    /// <summary>
    /// Fornece dados de exemplo em tempo de design.
    /// </summary>
    public class DesignDataService : IDataService
    {
        /// <summary>
        /// Design-time data; the callback runs at once with no error.
        /// </summary>
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to create design time data
            var item = new DataItem("Welcome to MVVM Light [design]");
            callback(item, null);
        }
    }
}
