using System.Collections.Generic;
using System.Text;
using Drasario.Zlib;

namespace Drasario.Network
{
  /// <summary>
  /// Gzips the outgoing payload before the form is built, and marks the request with the compressed
  /// cookie so the server knows which mode was used.
  /// </summary>
  public class HttpRequestCompressor
  {
    public static void CompressRequest(HttpRequest request)
    {
      // Usually the gzip encoding is applied by the http stack of the client for us, but no implementation
      // was found for Unity's WWW service yet, so the client needs to compress the request

      if(NetworkSingleton<NetworkManager>.Instance.GzipCompress)
      {
        // Fields are compressed only when there are no binaries; with binaries, only the binaries
        // are compressed.
        if (request.Fields.Count > 0 && request.BinaryData.Count == 0)
        {
          // Try to compress the parameter field payload into a gzipped binary file
          bool isCompressed = false;
          List<string> fieldNamesToCompress = new List<string>();

          foreach (HttpStringData field in request.Fields)
          {
            if (field.Key == Server.Parameters.Parameter.Value)
            {
              // Create binary and compress it
              byte[] requestBody = Encoding.UTF8.GetBytes(field.Value);
              // Only the parameter field is a candidate, and it is moved to a binary only when
              // gzip actually makes it smaller.
              byte[] compressResult = Zlib.GZipStream.CompressBuffer(requestBody);

              // If compress result is smaller
              if (requestBody.Length > compressResult.Length)
              {
                // Create binary data and store it
                request.AddBinaryData(field.Key, compressResult);

                // Mark the normal field for removal
                fieldNamesToCompress.Add(field.Key);

                isCompressed = true;

                request.BytesOutSaved += requestBody.Length - compressResult.Length;
              }
            }
          }

          // Fields are removed after the loop because removing them while looping over Fields
          // would break the enumeration.
          for (int i = 0; i < fieldNamesToCompress.Count; i++)
          {
            request.RemoveField(fieldNamesToCompress[i]);
          }

          // If compression was successfull, set header
          if (isCompressed && !request.ContainsCookie(Server.Parameters.Compressed.Value))
          {
            request.SetCookie(Server.Parameters.Compressed.Value, HttpRequestCompressionMode.Fields.ToString());
          }
        }
        else if (request.BinaryData.Count > 0)
        {
          // Try to compress binaries
          for (int i = 0; i < request.BinaryData.Count; i++)
          {
            // Binaries are always replaced by their gzip form, even when it is larger;
            // BytesOutSaved can then go down. A binary with null contents is not skipped here.
            byte[] compressResult = Zlib.GZipStream.CompressBuffer(request.BinaryData[i].Contents);
            request.BytesOutSaved += request.BinaryData[i].Contents.Length - compressResult.Length;
            request.BinaryData[i].Contents = compressResult;
          }

          if (!request.ContainsCookie(Server.Parameters.Compressed.Value))
          {
            request.SetCookie(Server.Parameters.Compressed.Value, HttpRequestCompressionMode.Binaries.ToString());
          }
        }
      }
    }
  }
}
