/*
 * Carries out the file operations listed in the config's copyFiles element, with all paths
 * relative to CityManager.CurrentPath. Each child element gives a type of copy, cut or del, a
 * target folder, and a semicolon-separated file list as its first child's text. Copy reads each
 * entry and dispatches it to CopyFiles, DeleteFiles or both.
 */
using System;
using System.IO;
using System.Xml;

namespace HouseCommon
{
    class CopyFileManager
    {
        public static void Copy(XmlElement ele)
        {
            XmlElement cle;
            String type;
            String folder;
            String[] fileList = null;
            foreach (XmlNode node in ele.ChildNodes)
            {
                cle = node as XmlElement;
                if (cle == null)
                    continue;
                type = cle.GetAttribute("type");
                folder = cle.GetAttribute("folder");
                fileList = null;
                if (cle.FirstChild != null)
                {
                    if(cle.FirstChild.Value != null)
                        fileList = cle.FirstChild.Value.Split(';');
                }
                // The folder is required except for del, and entries without a file list are
                // skipped; an unknown type falls through the switch and does nothing.
                if (((!String.IsNullOrEmpty(folder)) || type == "del") && fileList != null && fileList.Length > 0)
                {
                    switch (type)
                    {
                        case "copy":
                            CopyFiles(fileList, folder);
                            break;
                        // A cut copies into the folder, then deletes the originals from the base
                        // directory.
                        case "cut":
                            CopyFiles(fileList, folder);
                            DeleteFiles(fileList, string.Empty);
                            break;
                        case "del":
                            // For del, an empty folder means the files are deleted from the base
                            // directory itself.
                            DeleteFiles(fileList, folder);
                            break;
                    }
                }
            }
        }

        private static void CopyFiles(String[] fileList, String desFolder)
        {
            String curPath = CityManager.CurrentPath;
            String sourPath;
            String desName;

            String desPath = Path.Combine(curPath, desFolder);
            if (!Directory.Exists(desPath))
            {
                Directory.CreateDirectory(desPath);
            }
            foreach (String file in fileList)
            {
                // Blank entries, such as the one after a trailing ";", are skipped. Missing
                // sources and entries whose source and destination are the same path are also
                // skipped, and existing destination files are overwritten.
                if(!String.IsNullOrEmpty(file.Trim()))
                {
                    sourPath = Path.Combine(curPath, file.Trim());
                    desName = Path.Combine(desPath, file.Trim());
                    if (File.Exists(sourPath) && sourPath != desName)
                    {
                        File.Copy(sourPath, desName, true);
                    }
                }
            }
        }

        private static void DeleteFiles(String[] fileList, String desFolder)
        {
            String curPath = CityManager.CurrentPath;
            // An empty folder means the base directory.
            String delePath = String.IsNullOrEmpty(desFolder) ? curPath : Path.Combine(curPath, desFolder);
            String delFile;
            foreach (String file in fileList)
            {

                if (!String.IsNullOrEmpty(file.Trim()))
                {
                    delFile = Path.Combine(delePath, file.Trim());
                    if (File.Exists(delFile))
                    {
                        File.Delete(delFile);
                    }
                }
            }
        }
    }
}
