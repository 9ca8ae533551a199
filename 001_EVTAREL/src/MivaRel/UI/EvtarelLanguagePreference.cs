/*
 * Stores the UI language as a tiny UTF-8 file under LocalApplicationData, accepting only "fr" and
 * "en" and reading anything missing, oversized or unexpected as "fr". Load and Save wrap the
 * path-based methods so their callers never see an exception.
 */
using System;
using System.IO;

namespace MivaRel.UI;
internal static class EvtarelLanguagePreference
{
    private static string PreferencePath() {
        var root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if(string.IsNullOrWhiteSpace(root))throw new IOException("Local application data unavailable.");
        return Path.Combine(root,"MivaRel","language.txt");
    }
    internal static string Load(){try{return LoadFrom(PreferencePath());}catch{return "fr";}}
    internal static bool Save(string language){try{return SaveTo(PreferencePath(),language);}catch{return false;}}
    internal static string LoadFrom(string path){
        try{
            // Files over 32 bytes are not read; any trimmed content other than exactly "en" gives
            // "fr".
            if(!File.Exists(path)||new FileInfo(path).Length>32)return "fr";
            return File.ReadAllText(path,System.Text.Encoding.UTF8).Trim()=="en"?"en":"fr";
        }catch{return "fr";}
    }
    /// <summary>
    /// Writes a uniquely named temp file beside the target, flushes it to disk, then replaces the
    /// target with one overwrite move; after a successful move the temp no longer exists, otherwise
    /// finally removes it.
    /// </summary>
    internal static bool SaveTo(string path,string language){
        if(language!="fr"&&language!="en")return false;
        string temporary=null;
        try {
            var directory=Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            temporary=Path.Combine(directory,"language-"+Guid.NewGuid().ToString("N")+".tmp");
            using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var bytes=System.Text.Encoding.UTF8.GetBytes(language);file.Write(bytes,0,bytes.Length);file.Flush(true);
            }
            File.Move(temporary,path,true);return true;
        } catch { return false; } finally { if(temporary!=null){try{File.Delete(temporary);}catch{}} }
    }
}
