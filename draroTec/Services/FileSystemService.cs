using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(draroTec.Services.FileSystemService))]
namespace draroTec.Services
{
    /// <summary>
    /// Shapefiles live in shp/&lt;name&gt;/&lt;name&gt;.shp (with .dbf, .shx, .prj beside it) and
    /// unpacked zips in temp/, both under the app data folder. Folders are created when asked for.
    /// </summary>
    public class FileSystemService : IFileSystemService
    {
        private static string ShpRoot => Path.Combine(FileSystem.AppDataDirectory, "shp");
        private static string TempRoot => Path.Combine(FileSystem.AppDataDirectory, "temp");

        public void DeleteShp(string name)
        {
            var folder = Path.Combine(ShpRoot, name);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Copies the files to the new name; the old ones stay until DeleteShp, because the caller
        /// still uses the old path to find the layer on the map.
        /// </summary>
        public void RenameShp(string oldName, string newName)
        {
            var target = GetPathToShpFolder(newName);
            foreach (var file in Directory.GetFiles(Path.Combine(ShpRoot, oldName)))
            {
                var fileName = Path.GetFileName(file);
                if (Path.GetFileNameWithoutExtension(file) == oldName) fileName = newName + Path.GetExtension(file);
                File.Copy(file, Path.Combine(target, fileName), true);
            }
        }

        public string GetPathToShpFile(string name) => Path.Combine(GetPathToShpFolder(name), name + ".shp");

        public string GetPathToShpFolder(string name) => Directory.CreateDirectory(Path.Combine(ShpRoot, name)).FullName;

        public string GetPathToTempFolder(string name) => Directory.CreateDirectory(Path.Combine(TempRoot, name)).FullName;

        public void CreateFolderInTemp(string relPath) => Directory.CreateDirectory(Path.Combine(TempRoot, relPath));

        public IList<string> GetFilesFromFolderInTemp(string relPath)
        {
            var folder = Path.Combine(TempRoot, relPath);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).ToList() : new List<string>();
        }
    }
}
