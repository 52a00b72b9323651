/*
 * Holds one key and value pair, fixed at construction because both properties are read-only.
 */
namespace Drasario.Network
{
    /// <summary>
    /// One text field of a request.
    /// </summary>
    public class HttpStringData
    {
        private string _key;
        private string _value;
        public string Key
        {
            get { return _key; }
        }
        public string Value
        {
            get { return _value; }
        }
        public HttpStringData(string key, string value)
        {
            _key = key;
            _value = value;
        }
    }
}
