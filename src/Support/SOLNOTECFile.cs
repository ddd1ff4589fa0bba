/*
 * Plain file helpers on a folder and a file name. Errors are thrown to the caller, which decides
 * what a failure means.
 */
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
    {
    /// <summary>File helpers by folder and name.</summary>
    public static class SOLNOTECFile
        {
        /// <summary>Creates the folder if it is missing.</summary>
        public static void EnsureDirectory(string folder) { Directory.CreateDirectory( folder ); }

        /// <summary>Names (not paths) of the files in the folder that match the filter.</summary>
        public static string[] List(string folder, string filter)
            {
            return Directory.GetFiles( folder, filter ).Select( Path.GetFileName ).ToArray();
            }

        /// <summary>True if the file exists.</summary>
        public static bool Exists(string folder, string name) { return File.Exists( Path.Combine( folder, name ) ); }

        /// <summary>Writes the file through a temporary file that is then moved into place.</summary>
        public static void WriteAtomic(string folder, string name, string content)
            {
            string path = Path.Combine( folder, name );
            string temp = path + ".tmp";
            File.WriteAllText( temp, content );
            File.Move( temp, path, true );
            }

        /// <summary>Deletes the file; a missing file is no error.</summary>
        public static void Delete(string folder, string name) { File.Delete( Path.Combine( folder, name ) ); }
        }
    }
