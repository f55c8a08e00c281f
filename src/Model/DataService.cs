/*
 * Supplies a fixed welcome item through a callback, invoked at once with no error, for a view
 * model to read its title.
 */
using System;

namespace SqlExecNet.Model
{
    public class DataItem
    {
        public string Title { get; private set; }

        public DataItem(string title)
        {
            Title = title;
        }
    }

    public class DataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            var item = new DataItem("Welcome to MVVM Light");
            callback(item, null);
        }
    }
}
