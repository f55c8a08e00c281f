/*
 * Data source that passes a DataItem and an Exception to a caller-supplied callback.
 */
using System;

namespace SqlExecNet.Model
{
    public interface IDataService
    {
        void GetData(Action<DataItem, Exception> callback);
    }
}
