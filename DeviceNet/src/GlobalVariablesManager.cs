/*
 * Gives lazy access to the GlobalVariables asset and manages per-run calibration folders under
 * Application.persistentDataPath. EnsureCalibrationFolderExists creates one new dated, numbered
 * folder the first time it is called in a run. GetCalibrationFolderPath then returns that folder,
 * and returns an empty string before it exists. GetLatestCalibrationFolderPath scans the disk
 * instead, so it also finds folders left by earlier runs.
 */
using System.IO;
using UnityEngine;

public static class GlobalVariablesManager
{
    static GlobalVariables instance;

    public static GlobalVariables Instance
    {
        get
        {
            // As long as the asset cannot be found, every access retries Resources.Load and
            // returns null.
            if (instance == null)
            {
                instance = Resources.Load<GlobalVariables>("GlobalVariables");

                if (instance == null)
                {
                    // This overload prints only while LogProcessor's private debugging flag is on,
                    // because overrideDebug is not passed.
                    LogProcessor.Log(
                        "GlobalVariables asset not found! Please create a GlobalVariables asset in a Resources folder.");
                }
            }

            return instance;
        }
    }

    static string folderPath = "";
    static bool folderCreated = false;

    public static bool IsFolderCreated()
    {
        return folderCreated;
    }

    public static void MarkFolderCreated()
    {
        // Only sets the flag; if this is called on its own, later Ensure calls skip creation and
        // the folder path stays empty.
        folderCreated = true;
    }

    public static void EnsureCalibrationFolderExists()
    {
        if (!folderCreated)
        {
            CreateCalibrationFolder();
            MarkFolderCreated();
        }
    }

    private static void CreateCalibrationFolder()
    {
        string baseFolderName = UniversalConstantMembers.CalibrationFolderName;
        string dateFormat = System.DateTime.Now.ToString(UniversalConstantMembers.CalibrationFileDateFormat);

        int uniqueNumber = 1;

        // Find the next unique folder name with the highest number
        do
        {
            // Tries suffix 1, 2, and so on until no such folder exists: if {name}{date}_1 and _2
            // already exist, _3 is created.
            string uniqueFolderName = $"{baseFolderName}{dateFormat}_{uniqueNumber}";
            folderPath = Path.Combine(Application.persistentDataPath, uniqueFolderName);
            uniqueNumber++;
        } while (Directory.Exists(folderPath));

        // Create the directory
        Directory.CreateDirectory(folderPath);
    }

    public static string GetLatestCalibrationFolderPath()
    {
        string latestFolderPath = "";

        string[] existingFolders = Directory.GetDirectories(Application.persistentDataPath);

        foreach (string folder in existingFolders)
        {
            // Matches any direct subfolder whose full path contains the base name; the method
            // returns an empty string when nothing matches.
            if (folder.Contains(UniversalConstantMembers.CalibrationFolderName))
            {
                System.DateTime creationTime = Directory.GetCreationTime(folder);

                if (string.IsNullOrEmpty(latestFolderPath) ||
                    creationTime > Directory.GetCreationTime(latestFolderPath))
                {
                    latestFolderPath = folder;
                }
                else if (creationTime == Directory.GetCreationTime(latestFolderPath))
                {
                    // If creation times are equal, compare the numerical suffix
                    int latestSuffix = GetFolderSuffix(latestFolderPath);
                    int currentSuffix = GetFolderSuffix(folder);

                    // When creation times are equal, the larger numeric suffix wins, so _3 beats
                    // _2.
                    if (currentSuffix > latestSuffix)
                    {
                        latestFolderPath = folder;
                    }
                }
            }
        }

        return latestFolderPath;
    }

    // Extracts the numeric suffix from the folder name
    private static int GetFolderSuffix(string folderPath)
    {
        // Reads only the text after the last underscore of the whole path: "..._12" gives 12, and
        // a non-numeric tail gives 0.
        int suffixStartIndex = folderPath.LastIndexOf('_');
        if (suffixStartIndex != -1)
        {
            string suffixString = folderPath.Substring(suffixStartIndex + 1);
            if (int.TryParse(suffixString, out int suffixValue))
            {
                return suffixValue;
            }
        }

        return 0; // Default to 0 if there is no numeric suffix
    }

    public static string GetCalibrationFolderPath()
    {
        return folderPath;
    }
}
