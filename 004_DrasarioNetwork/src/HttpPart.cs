/*
 * Parses one part of a multipart request body, given as raw bytes, into either an uploaded file or
 * a single form field. Parse decodes the bytes with the given encoding and accepts only parts that
 * contain a Content-Disposition header. A part whose trimmed Content-Type is exactly
 * application/octet-stream and that carries the file-name attribute becomes a file; its version,
 * unique ID, category and compression attributes are read from the header. Any other accepted part
 * becomes a lower-cased name/value pair. The getters and DebugPrint reflect what the last Parse
 * call set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Drasario.Common;
using Drasario.Zlib;

namespace Drasario.Network
{
  public class HttpPart
  {
    /// <summary>
    /// Only parts declaring exactly this Content-Type, after trimming, are treated as files.
    /// </summary>
    private static string _fileContentType = "application/octet-stream";

    private string _contentType;
    private HttpRequestCompressionMode _fileCompressionMode;

    private bool _isFile;
    private string _filename;
    private string _fileversion;
    private string _fileUniqueID;
    private string _fileCategoryID;
    private byte[] _fileContent;

    /// <summary>
    /// The default pair has a null key and value, and it stays that way for file parts and for
    /// parts with no name attribute.
    /// </summary>
    private KeyValuePair<string, string> _field = new KeyValuePair<string, string>();

    public string ContentType
    {
      get { return _contentType; }
    }

    public string Filename
    {
      get { return _filename; }
    }

    public byte[] FileContent
    {
      get { return _fileContent; }
    }

    public string Fileversion
    {
      get { return _fileversion; }
      set { _fileversion = value;}
    }

    public string FileUniqueID
    {
      get { return _fileUniqueID; }
      set { _fileUniqueID = value;}
    }

    public string FileCategoryID
    {
      get { return _fileCategoryID; }
      set { _fileCategoryID = value;}
    }

    public KeyValuePair<string, string> Field
    {
      get { return _field;}
      set { _field = value;}
    }

    public bool IsFile
    {
      get { return _isFile; }
      set { _isFile = value; }
    }

    /// <summary>
    /// Returns true whenever the decoded text contains Content-Disposition, even if neither a file
    /// nor a field was extracted; when it returns false, no state is touched.
    /// </summary>
    public bool Parse(byte[] requestData, string delimiter, Encoding encoding)
    {
      string part = encoding.GetString(requestData);

      if (part.Contains("Content-Disposition"))
      {
        // The lookbehind and lookahead take the text after Content-Type: up to the first CRLF;
        // with no such header the value is an empty string, so the part is read as a field.
        var typeRegex = new Regex("(?<=Content\\-Type:)(.*?)(?=\\r\\n)");
        Match contentTypeMatch = typeRegex.Match(part);
        _contentType = contentTypeMatch.Value.Trim();

        // Attribute values are read as name="value", with the attribute name taken from the server
        // parameters; the lazy match stops at the first closing quote.
        var nameRegex = new Regex("(?<=" + Server.Parameters.FileName.Value + "\\=\\\")(.*?)(?=\\\")");
        Match filenameMatch = nameRegex.Match(part);

        if (_contentType == _fileContentType && filenameMatch.Success)
        {
          _filename = filenameMatch.Value.Trim();

          var versionRegex = new Regex("(?<=" + Server.Parameters.FileVersion.Value + "\\=\\\")(.*?)(?=\\\")");
          Match versionMatch = versionRegex.Match(part);
          _fileversion = (versionMatch.Success ? versionMatch.Value.Trim() : "");

          var uniqueIdRegex = new Regex("(?<=" + Server.Parameters.FileUniqueID.Value + "\\=\\\")(.*?)(?=\\\")");
          Match uniqueIdMatch = uniqueIdRegex.Match(part);
          _fileUniqueID = (uniqueIdMatch.Success ? uniqueIdMatch.Value.Trim() : "");

          var categoryIDRegex = new Regex("(?<=" + Server.Parameters.FileCategory.Value + "\\=\\\")(.*?)(?=\\\")");
          Match categoryIDMatch = categoryIDRegex.Match(part);
          _fileCategoryID = (categoryIDMatch.Success ? categoryIDMatch.Value.Trim() : "");
          
          var compressedRegex = new Regex("(?<=" + Server.Parameters.Compressed.Value + "\\=\\\")(.*?)(?=\\\")");
          Match compressedMatch = compressedRegex.Match(part);
          // A missing Compressed attribute means None, so the content bytes are used as they are.
          _fileCompressionMode = (compressedMatch.Success ? compressedMatch.Value.Trim().ParseEnum<HttpRequestCompressionMode>() : HttpRequestCompressionMode.None);

          // The character index from the decoded string is used as the byte offset into
          // requestData, past the Content-Type line and its CRLF; if the match ends at character
          // 120, copying starts at byte 122.
          int position = contentTypeMatch.Index + contentTypeMatch.Length + "\r\n".Length;

          int length = requestData.Length;
          int contentLength = length - position;
          // With zero or negative length, _fileContent keeps its earlier value (null on a fresh
          // part) and only a warning is logged, but the part is still marked as a file.
          if (contentLength > 0)
          {
            _fileContent = new byte[contentLength];
            Buffer.BlockCopy(requestData, position, _fileContent, 0, contentLength);

            if (_fileCompressionMode != HttpRequestCompressionMode.None)
            {
              _fileContent = GZipStream.UncompressBuffer(_fileContent);
            }
          }
          else
          {
            Logger.LogWarning(GetType().Name, "File " + _filename + " received with empty content.");
          }

          _isFile = true; 

        }
        else
        {
          // Takes the first name="..." attribute in the part as the field name.
          var formFieldRegex = new Regex("(?<=name\\=\\\")(.*?)(?=\\\")");
          Match formFieldMatch = formFieldRegex.Match(part);
          string formFieldName = formFieldMatch.Value.Trim().ToLower();

          if(!formFieldName.IsNullOrWhiteSpace())
          {
            // The value starts two characters after the name, skipping the closing quote and one
            // more character; for name="score"\r\n\r\n42\r\n this leaves \n\r\n42\r\n, which the
            // trims reduce to 42.
            int position = formFieldMatch.Index + formFieldMatch.Length + "\r\n".Length;
            _field = new KeyValuePair<string, string>(formFieldName, part.Substring(position).TrimEnd(new []{'\r', '\n'}).Trim());
          }
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    public void DebugPrint()
    {
      if (_isFile)
      {
        // The content is decoded as UTF-8 for the log whatever its actual type.
        Logger.Log(GetType().Name, "File " + _filename + " : Version(" + _fileversion + "), UniqueId(" + _fileUniqueID + "), Category(" + _fileCategoryID + "), Length(" + _fileContent.Length + ") : " +
                         Encoding.UTF8.GetString(_fileContent));
      }
      else
      {
        Logger.Log(GetType().Name, "Field " + _field.Key + " : " + _field.Value);
      }
    }
  }
}
