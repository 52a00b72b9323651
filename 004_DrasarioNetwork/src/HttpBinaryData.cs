/*
 * Holds one named binary payload (a key, its bytes, and an optional file name and MIME type) and
 * orders payloads by key, so a sorted collection of them sorts by key.
 */
using UnityEngine;
using System;

namespace Drasario.Network
{
    public class HttpBinaryData : IComparable
    {
        private string _key;
        private byte[] _contents;
        private string _fileName;
        private string _mimeType;
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }
        public byte[] Contents
        {
            get { return _contents; }
            set { _contents = value; }
        }
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        public string MimeType
        {
            get { return _mimeType; }
            set { _mimeType = value; }
        }
        public HttpBinaryData(string key, byte[]contents, string fileName=null, string mimeType=null)
        {
			_key=key;
			_contents=contents;
			_fileName=fileName;
			_mimeType=mimeType;
        }

        /// <summary>
        /// A null argument sorts before this instance, so the method returns 1. Any other argument
        /// is cast to HttpBinaryData, so a different type throws InvalidCastException. The order
        /// then comes from string.CompareTo on the two keys.
        /// </summary>
        public int CompareTo(System.Object obj)
        {
            if (obj == null)
            {
                return 1;
            }
			
			HttpBinaryData otherHttpBinaryData = (HttpBinaryData)obj;
            return _key.CompareTo(otherHttpBinaryData._key);
        }
    }
}
