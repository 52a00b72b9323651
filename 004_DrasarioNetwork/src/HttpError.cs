/*
 * Describes one server error entry: a numeric code, an id and a message. Equality and the hash use
 * only the code, so a HashSet of these keeps one entry per code and ignores a later Add with the
 * same code.
 */
namespace Drasario.Network
{
    public class HttpError
    {
        private uint _errorCode;
        private string _errorId = "";
        private string _errorMessage = "";

        public uint ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public string ErrorId
        {
            get { return _errorId; }
            set { _errorId = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public HttpError(uint errorCode, string errorId, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorId = errorId;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Two errors with the same code are equal even when their ids or messages differ. An
        /// argument that is not an HttpError is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            HttpError error = obj as HttpError;
            if ((object)error == null) return false;

            return ErrorCode == error.ErrorCode;
        }

        public override int GetHashCode()
        {
            return ErrorCode.GetHashCode();
        }
    }
}
