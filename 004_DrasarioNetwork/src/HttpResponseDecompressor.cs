/*
 * When the response carries the Compressed cookie, gunzips the raw response bytes into its
 * uncompressed content and adds the size difference to the request's BytesInSaved.
 */
using Drasario.Common;

namespace Drasario.Network
{
  public class HttpResponseDecompressor
  {
    public static void DecompressResponse(HttpRequest request, HttpResponse response)
    {
      if (response.HasCookie(Server.Parameters.Compressed.Value))
      {
        byte[] compressResult = response.UnityHttpRequest.bytes;
        byte[] uncompressResult = Zlib.GZipStream.UncompressBuffer(compressResult);
        response._UncompressedContent = uncompressResult;

        request.BytesInSaved += uncompressResult.Length - compressResult.Length;
      }
    }
  }
}
