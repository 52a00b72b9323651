namespace Drasario.Network
{
    /// <summary>
    /// Names the server knows: the request parameter field, the attributes of a reply's file parts
    /// and the compressed cookie.
    /// </summary>
    public class Server
    {
        public class Parameter
        {
            private string _value;
            public string Value
            {
                get { return _value; }
            }
            public Parameter(string value)
            {
                _value = value;
            }

            /// <summary>
            /// The wire names are plain words, so traces are readable as they are.
            /// </summary>
            public static string MakeReadable(string text)
            {
                return text;
            }
        }

        public class Parameters
        {
            public static readonly Server.Parameter Parameter = new Server.Parameter("parameters");
            public static readonly Server.Parameter FileName = new Server.Parameter("filename");
            public static readonly Server.Parameter FileVersion = new Server.Parameter("version");
            public static readonly Server.Parameter FileUniqueID = new Server.Parameter("uid");
            public static readonly Server.Parameter FileCategory = new Server.Parameter("category");
            public static readonly Server.Parameter Compressed = new Server.Parameter("compressed");
        }
    }
}
