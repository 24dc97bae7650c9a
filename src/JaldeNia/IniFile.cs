/*
 * Reads and writes keys of a Windows INI file through the kernel32 private-profile functions, with
 * the file path fixed once at construction. Deletes pass null arguments to the write call.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JaldeNia
{
  class IniFile
  {
    private readonly string Path;

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

    public IniFile(string IniPath = null)
    {
      // A relative or default name resolves against the current working directory; the default is
      // the assembly name plus ".ini".
      Path = new FileInfo(IniPath ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".ini").FullName;
    }

    public string Read(string Key, string Section = null)
    {
      var RetVal = new StringBuilder(255);
      // A missing key yields the empty default; longer values are cut to fit the 255-character
      // buffer, terminator included.
      GetPrivateProfileString(Section, Key, "", RetVal, 255, Path);
      return RetVal.ToString();
    }

    public void Write(string Key, string Value, string Section = null)
    {
      WritePrivateProfileString(Section, Key, Value, Path);
    }

    public void DeleteKey(string Key, string Section = null)
    {
      Write(Key, null, Section);
    }

    public void DeleteSection(string Section = null)
    {
      // A null key makes the write call remove the whole section.
      Write(null, null, Section);
    }

    public bool KeyExists(string Key, string Section = null)
    {
      // A key stored with an empty value also reports false.
      return Read(Key, Section).Length > 0;
    }
  }
}
