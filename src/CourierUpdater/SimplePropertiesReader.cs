/*
 * Parses line-based key/value text into a dictionary and reads values back with an empty-string
 * fallback. The stream overload decodes with code page 1251, skips lines that start with ';', and
 * splits each remaining line at the first delimiter; the filename overload opens the file and
 * passes '=' as the delimiter.
 */
namespace CourierUpdater;

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

public class SimplePropertiesReader {

    /// <summary>
    /// Read Dictionary from key1=value1
    ///                     key2=value2
    /// </summary>
    public static Dictionary<String, String> readProperties(Stream stream, char delimiter) {
        Dictionary<String, String> result = new Dictionary<String, String>();
        StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(1251));
        String line = reader.ReadLine();
        while (line != null) {
            if (!line.StartsWith(";")) {
                int pos = line.IndexOf(delimiter);
                // A position above zero means the key is non-empty, so a line such as "=x" or one
                // with no delimiter is dropped; "a=b=c" gives key "a" and value "b=c".
                if (pos > 0) {
                    try {
                        String key = line.Substring(0, pos);
                        String value = line.Substring(pos + 1);
                        // Add throws on a repeated key and the catch swallows it, so the first
                        // value for a key is the one kept.
                        result.Add(key, value);
                    } catch (Exception e) { /* скипаем */ }
                }
            }
            line = reader.ReadLine();
        }

        return result;
    }

    public static Dictionary<String, String> readProperties(String filename) {
        using (Stream stream = File.OpenRead(filename)) {
            return readProperties(stream, '=');
        }
    }
    
    public static String getValue(Dictionary<String, String> header, String key) {
        String value = "";
        try {
            // A missing key makes the indexer throw, which leaves the empty string in place.
            value = header[key];
        } catch (Exception e) {
            // skip
        }
        return value;
    }
}
