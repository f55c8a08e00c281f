/*
 * Doubles each single quote so text fits inside a quoted SQL literal; null or empty input gives an
 * empty string.
 */
namespace SqlExecNet.Model.CL
{
    abstract class Utils
    {
        public static string FormatStringSQL(string buffer)
        {
            if (string.IsNullOrEmpty(buffer))
            {
                return string.Empty;
            }
            // For example, O'Brien becomes O''Brien.
            return buffer.Replace("'", "''");
        }
    }
}
