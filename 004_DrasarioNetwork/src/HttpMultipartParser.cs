/*
 * Splits a multipart body into HttpPart objects. The text before the first CRLF is taken as the
 * boundary line, and the raw bytes are cut on that boundary with Separate. Each chunk longer than
 * a CRLF that HttpPart.Parse accepts is kept, in order.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Network
{
    public class HttpMultipartParser
    {
        List<HttpPart>_httpParts=new List<HttpPart>();
        public List<HttpPart> HttpParts
        {
            get { return _httpParts; }
            set { _httpParts = value; }
        }
        string _endOfLine="\r\n";
		public HttpMultipartParser(byte[] data)
		{
            Parse(data,Encoding.UTF8);
		}

        byte[] GetEndOfLineBytes(Encoding encoding)
        {
            return encoding.GetBytes(_endOfLine);
        }

        void Parse(byte[] data,Encoding encoding)
        {
            // The whole payload is decoded as UTF-8 only to locate the boundary line; the parts
            // themselves are split on the raw bytes.
            string s = encoding.GetString(data);
            int pos = s.IndexOf(_endOfLine);
			// When the payload contains no CRLF at all, no parts are produced.
			if(pos>-1)
			{
                string separator = s.Substring(0, s.IndexOf(_endOfLine));
                byte[] [] boundaries = data.Separate(encoding.GetBytes(separator));
                foreach (byte[] b in boundaries)
                {
                    // Chunks of two bytes or fewer, the length of a CRLF, are skipped.
                    if ((uint)b.Length > GetEndOfLineBytes(Encoding.UTF8).Length)
                    {
                        HttpPart httpPart = new HttpPart();
                        if(httpPart.Parse(b, separator, Encoding.UTF8))
                        {
                            _httpParts.Add(httpPart);
                        }
                    }
                }
			}
        }

        public void DebugPrint()
        {
            foreach(HttpPart part in _httpParts)
            {
                part.DebugPrint();
            }
        }
    }
}
