/*
 * Wraps the Win32 private-profile functions in kernel32 to read and write string, integer and
 * float keys of the INI file at path. Every call goes straight to the file through the API and
 * nothing is cached, so each read sees the file's current content.
 */
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;

namespace IniFile
{
  public class IniFile
  {
    public string path;
    
    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

    /// <summary>
    /// Uses the same kernel32 export as WritePrivateProfileString; integers are written as
    /// invariant-culture text.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
    private static extern long WritePrivateProfileInt(string section, string key, string value, string filePath);

    [DllImport("kernel32", EntryPoint = "GetPrivateProfileIntA")]
    private static extern int GetPrivateProfileInt(string section, string key, int defaultValue, string filePath);

    public IniFile(string INIPath)
    {
      path = INIPath;
    }

    public void IniWriteString(string section, string key, string value)
    {
      WritePrivateProfileString(section, key, value, path);
    }

    public string IniReadString(string section, string key)
    {
      StringBuilder temp = new StringBuilder(255);
      // A missing key gives an empty string, and a value longer than the 255-character buffer is
      // cut short.
      GetPrivateProfileString(section, key, "", temp, 255, path);
      return temp.ToString();
    }

    public void IniWriteInt(string section, string key, int value)
    {
      WritePrivateProfileInt(section, key, value.ToString(CultureInfo.InvariantCulture), path);
    }

    public int IniReadInt(string section, string key, int defaultValue)
    {
      // The API returns defaultValue when the key is absent.
      return GetPrivateProfileInt(section, key, defaultValue, path);
    }

    /// <summary>
    /// Floats are parsed with the current culture, while integers are written in invariant form; an
    /// empty or unparsable value returns defaultValue, so a missing key reads as "" and gives the
    /// default.
    /// </summary>
    public float IniReadFloat(string section, string key, int defaultValue)
    {
      string sValue = IniReadString(section, key);
      float value;
      if (!float.TryParse(sValue, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        return defaultValue;
      return value;
    }
  };
}
