/*
 * Resolves and guards paths inside a library folder, and reads and writes its text files as strict
 * UTF-8. PathFor keeps every path under the root and refuses symbolic links or reparse points
 * along it. WriteAtomic and Conflict call it before touching disk, and Conflict saves chapter text
 * plus JSON metadata through WriteAtomic.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belretor.Persistence.Sqlite;

internal sealed class LibraryFiles
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes, which Read turns into an
    /// InvalidDataException.
    /// </summary>
    static readonly UTF8Encoding Utf8=new(false,true);readonly string root;
    public LibraryFiles(string root)=>this.root=root;
    public string PathFor(params string[] components)
    {
        // The comparison is ordinal against root as stored, so root must already be a full path in
        // the form GetFullPath returns.
        var full=Path.GetFullPath(Path.Combine([root,..components]));
        if(full!=root&&!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.Ordinal))throw new InvalidDataException("The library contains an unsafe path. Keep all library files inside its folder.");
        // Each segment from the root down is checked. CheckLink ignores segments that are not on
        // disk yet.
        var current=root;CheckLink(current);
        foreach(var part in Path.GetRelativePath(root,full).Split(Path.DirectorySeparatorChar))
        {
            if(part==".")continue;current=Path.Combine(current,part);CheckLink(current);
        }
        return full;
    }
    static void CheckLink(string path)
    {
        try
        {
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException($"The library path '{path}' is a symbolic link or reparse point. Restore a regular file or folder before opening the library.");
        }
        catch(FileNotFoundException){}
        catch(DirectoryNotFoundException){}
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as lowercase hex, 64 characters long.
    /// </summary>
    public static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(text))).ToLowerInvariant();
    public static byte[] Encode(string text)=>Utf8.GetBytes(text);
    public static string Read(string path)
    {
        try{return Utf8.GetString(File.ReadAllBytes(path));}
        catch(FileNotFoundException x){throw new InvalidDataException($"The manuscript file '{path}' is missing. Restore it from a backup before continuing.",x);}
        catch(DirectoryNotFoundException x){throw new InvalidDataException($"The manuscript folder for '{path}' is missing. Restore it from a backup before continuing.",x);}
        catch(DecoderFallbackException x){throw new InvalidDataException($"The manuscript file '{path}' is not valid UTF-8. Preserve the original and convert a copy to UTF-8.",x);}
    }
    public bool WriteAtomic(string path,string text,bool overwrite=true,Func<bool>? beforeReplace=null)
    {
        PathFor(Path.GetRelativePath(root,path));
        // The path is checked again after creating folders, and once more before the move, because
        // the tree can change in between.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);PathFor(Path.GetRelativePath(root,path));
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                stream.Write(Encode(text));stream.Flush(true);
            }
            PathFor(Path.GetRelativePath(root,path));
            // If beforeReplace returns false, the target is left untouched and the finally block
            // removes the temporary file.
            if(beforeReplace!=null&&!beforeReplace())return false;
            // When overwrite is false, File.Move throws if the target already exists.
            File.Move(temp,path,overwrite);return true;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public string Conflict(Guid chapterId,string text,string title,string operationId)
    {
        var path=PathFor(".belretor","conflicts",$"{chapterId}-{operationId}.md");
        var metadata=JsonSerializer.Serialize(new{chapterId,title});
        // A retry of the same operation reuses its file when both text and metadata match. If the
        // existing text or metadata differs, the copy goes to a fresh GUID name instead.
        if(File.Exists(path)&&(Read(path)!=text||(File.Exists(PathFor(Path.GetRelativePath(root,path+".json")))&&Read(path+".json")!=metadata)))
            path=PathFor(".belretor","conflicts",$"{chapterId}-{Guid.NewGuid()}.md");
        if(!File.Exists(path))WriteAtomic(path,text,false);
        if(!File.Exists(PathFor(Path.GetRelativePath(root,path+".json"))))WriteAtomic(path+".json",metadata,false);
        return path;
    }
}
