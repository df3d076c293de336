/*
 * Wraps one FileStream whose path is resolved under Root, plus static helpers for files and
 * folders under the same Root. CreateFile and OpenFile close any current stream first, catch
 * exceptions, log them and report success as a bool. The read, write, seek and length methods
 * assume a stream is open; they throw NullReferenceException otherwise. The folder helpers let
 * exceptions propagate.
 */
using System;
using System.IO;

namespace CyviLix
{
    /// <summary>
    /// アプリのデータフォルダ(Root)からの相対パスで扱うファイル
    /// </summary>
    public class KFile : IDisposable
    {
        /// <summary>
        /// Null means Root falls back to the app data directory; assigning null restores that
        /// default.
        /// </summary>
        static string root;

        /// <summary>相対パスの基準フォルダ (既定: FileSystem.AppDataDirectory)</summary>
        public static string Root
        {
            get { return root ?? Xamarin.Essentials.FileSystem.AppDataDirectory; }
            set { root = value; }
        }

        FileStream stream;

        static string FullPath(string path)
        {
            // The leading slash is trimmed because Path.Combine returns the second path unchanged
            // when it is rooted. With the slash trimmed, "/rec/1.wav" maps to Root/rec/1.wav.
            return Path.Combine(Root, path.TrimStart('/'));
        }

        public virtual bool CreateFile(string path)
        {
            CloseFile();
            try
            {
                // Missing parent folders are created first, and FileMode.Create truncates an
                // existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(FullPath(path)));
                stream = new FileStream(FullPath(path), FileMode.Create, FileAccess.ReadWrite);
            }
            catch (Exception ex)
            {
                DBG.MSG("KFile.CreateFile - Exception {0}\n", ex.Message);
            }
            return stream != null;
        }

        public virtual bool OpenFile(string path)
        {
            CloseFile();
            try
            {
                // OpenFile never creates a file; a missing file returns false without logging.
                if (File.Exists(FullPath(path)))
                {
                    stream = new FileStream(FullPath(path), FileMode.Open, FileAccess.ReadWrite);
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KFile.OpenFile - Exception {0}\n", ex.Message);
            }
            return stream != null;
        }

        public virtual bool CloseFile()
        {
            stream?.Dispose();
            stream = null;
            return true;
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            int n;
            // Stream.Read may return fewer bytes than requested, so it loops until count bytes
            // arrive or a read returns 0. Near the end of the file the result can be less than
            // count.
            while (total < count && (n = stream.Read(buffer, offset + total, count - total)) > 0)
            {
                total += n;
            }
            return total;
        }

        public long GetLength() { return stream.Length; }
        public long GetPosition() { return stream.Position; }
        public bool IsOpen() { return stream != null; }
        public void SetLength(long length) { stream.SetLength(length); }
        public long Seek(long offset, SeekOrigin origin) { return stream.Seek(offset, origin); }

        public void Dispose()
        {
            CloseFile();
        }

        public static bool FileExists(string path)
        {
            return File.Exists(FullPath(path));
        }

        public static bool DeleteFile(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file, so this also returns true in that
                // case.
                File.Delete(FullPath(path));
                return true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KFile.DeleteFile - Exception {0}\n", ex.Message);
                return false;
            }
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(FullPath(path));
        }

        public static bool CreateDirectory(string path)
        {
            Directory.CreateDirectory(FullPath(path));
            return true;
        }

        public static bool DeleteDirectory(string path)
        {
            if (!DirectoryExists(path))
            {
                return false;
            }
            Directory.Delete(FullPath(path), true);
            return true;
        }

        /// <summary>src を dst へ移動 (dst が既にあれば置き換える)</summary>
        public static bool MoveDirectory(string src, string dst)
        {
            if (!DirectoryExists(src))
            {
                return false;
            }
            // An existing dst is removed recursively so the move can take its place.
            DeleteDirectory(dst);
            Directory.Move(FullPath(src), FullPath(dst));
            return true;
        }

        /// <summary>"folder/*" 形式のパターンに合うファイルを Root からの相対パスで返す</summary>
        public static string[] GetFileNames(string pattern)
        {
            string dir = Path.GetDirectoryName(pattern) ?? "";
            if (!DirectoryExists(dir))
            {
                return new string[0];
            }
            string[] files = Directory.GetFiles(FullPath(dir), Path.GetFileName(pattern));
            for (int i = 0; i < files.Length; i++)
            {
                // Results are rebuilt relative to Root so they can be passed back into KFile
                // methods: Root/rec/3.wav becomes rec/3.wav.
                files[i] = Path.Combine(dir, Path.GetFileName(files[i]));
            }
            return files;
        }

        public static void DumpDirectory(string path)
        {
            if (DirectoryExists(path))
            {
                // Logged entries are full paths that include Root.
                foreach (string file in Directory.GetFileSystemEntries(FullPath(path)))
                {
                    DBG.MSG("KFile.DumpDirectory - {0}\n", file);
                }
            }
        }
    }
}
