using System.Collections.Generic;

namespace draroTec.Services
{
    /// <summary>
    /// A shp/&lt;name&gt;/ folder per imported shapefile and a temp folder for unpacked zips.
    /// </summary>
    public interface IFileSystemService
    {
        void DeleteShp(string name);
        void RenameShp(string oldName, string newName);
        string GetPathToShpFile(string name);
        string GetPathToShpFolder(string name);
        string GetPathToTempFolder(string name);
        void CreateFolderInTemp(string relPath);
        IList<string> GetFilesFromFolderInTemp(string relPath);
    }
}
