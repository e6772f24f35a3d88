/*
 * Builds a single self-extracting installer from a config template, a setup file, an optional
 * certificate and a batch script, working entirely with paths relative to the current directory.
 * CreateSetup runs four steps in a fixed order, and each step returns true on failure so the chain
 * stops at the first error. The steps are: fill the template into a second config file, stage
 * files in temp1, archive them into temp2 with the bundled 7z.exe, then concatenate an SFX stub,
 * its config text and the archive into one executable. CleanTempFilesOandFolders removes the
 * intermediate folders and the filled config afterward, and every step writes its progress through
 * AddLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SetupCreatorLib
{
    /// <summary>
    /// Lower values are more severe, so comparing against LogLevel keeps everything at or above the
    /// chosen importance.
    /// </summary>
    public enum LogSeverity
    {
        Error = 0,
        Warning = 1,
        Info = 2
    }

    public class Core
    {
        /// <summary>
        /// Threshold for AddLog. With Warning, only Error and Warning entries are written; Error
        /// entries are written at every level.
        /// </summary>
        public LogSeverity LogLevel = LogSeverity.Info;

        /// <summary>
        /// Writes logs to app logger
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="severity">Log Severity</param>
        public void AddLog(string message, LogSeverity severity)
        {
            // For example, an Info message is dropped when LogLevel is Error, because 2 <= 0 is
            // false.
            if (severity <= LogLevel)
            {
                // Opens the file for each message and closes it before returning, so entries stay
                // on disk even if a later step throws.
                using (StreamWriter w = File.AppendText("Logs.txt"))
                {
                    w.WriteLine(string.Format("{0} - {1} - {2}", DateTime.Now, severity, message));
                }
            }
        }

        /// <summary>
        /// Returns true when any step failed, false on success. Null or empty tags are allowed:
        /// they add nothing to the file name, and the config placeholder is replaced by nothing.
        /// The output folder must already exist, because this method never creates it.
        /// </summary>
        public bool CreateSetup(string managerAddress, string setupPath, string certifPath,
            string tag1, string tag2, string tag3, string tag4, string tag5,
            string tagDyna1, string tagDyna2, string tagDyna3, string tagDyna4, string tagDyna5,
            string proxyUrl, string proxyUser, string proxyPwd, string outputFolder = null)
        {
            string finalName = string.Empty;
            bool error = UpdateConfigFile(managerAddress, tag1, tag2, tag3, tag4, tag5,
                tagDyna1, tagDyna2, tagDyna3, tagDyna4, tagDyna5, proxyUrl, proxyUser, proxyPwd);
            if (!error)
            {
                error = PrepareFolderContent(setupPath, certifPath);
                if (!error)
                {
                    error = CreateInstallerZip(setupPath, certifPath);
                    if (!error)
                    {
                        // Builds the file-name suffix from the non-empty static tags only, in
                        // order. For example, tags "Paris" and "lab" give "_PARIS_LAB" after
                        // ToUpper, and no tags give an empty suffix.
                        if (!string.IsNullOrEmpty(tag1))
                        {
                            finalName += "_" + tag1;
                        }
                        if (!string.IsNullOrEmpty(tag2))
                        {
                            finalName += "_" + tag2;
                        }
                        if (!string.IsNullOrEmpty(tag3))
                        {
                            finalName += "_" + tag3;
                        }
                        if (!string.IsNullOrEmpty(tag4))
                        {
                            finalName += "_" + tag4;
                        }
                        if (!string.IsNullOrEmpty(tag5))
                        {
                            finalName += "_" + tag5;
                        }
                        error = GenerateAutoExtractibleSetup(finalName.ToUpper(), outputFolder);
                    }
                }
            }

            return error;
        }
        
        /// <summary>
        /// Collapses runs of spaces to one, turns apostrophes into spaces, tightens spaces around
        /// hyphens and upper-cases the result. For example, "it's  a - b" becomes
        /// "it()s()()a()-()b", then "it()s()a()-()b", then "it s a-b", and finally "IT S A-B".
        /// Throws on a null tag.
        /// </summary>
        private string PrepareTagFormat(string tag)
        {
            return tag.Trim().Replace("'", " ").Replace(" ","()")
                .Replace(")(","").Replace("()"," ").Replace(" - ","-").Replace("- ", "-")
                .Replace(" -", "-").ToUpper();
        }

        /// <summary>
        /// Relies on CreateInstallerZip having just recreated temp2 and left Installer.7z there. A
        /// freshly emptied temp2 also keeps File.Copy, which refuses to overwrite, from failing
        /// here.
        /// </summary>
        private bool GenerateAutoExtractibleSetup(string finalName, string outputFolder)
        {
            bool error = false;
            try
            {
                if (Directory.Exists("temp2"))
                {
                    AddLog("Copy ExternalLibs\\7zS2.sfx to temp2\\7zS2.sfx", LogSeverity.Info);
                    File.Copy(Path.Combine("ExternalLibs", "7zS2.sfx"), Path.Combine("temp2", "7zS2.sfx"));

                    AddLog("Copy ExternalLibs\\config.txt to temp2\\config.txt", LogSeverity.Info);
                    File.Copy(Path.Combine("ExternalLibs", "config.txt"), Path.Combine("temp2", "config.txt"));

                    AddLog("Generate autoextractible setup", LogSeverity.Info);

                    // Null or empty writes to the current directory. Any trailing separators are trimmed
                    // and exactly one is added, so "C:\out" and "C:\out\\" both become "C:\out\".
                    outputFolder = string.IsNullOrEmpty(outputFolder) ? string.Empty : outputFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    string outputFile = string.Format(@"{1}ProVConnectDeviceAgentSetup{0}.exe", finalName, outputFolder);
                    // File.Create overwrites an earlier installer with the same tag suffix.
                    using (FileStream output = File.Create(outputFile))
                    {
                        // Order matters: the SFX stub comes first, then its config text, then the
                        // archive appended byte for byte to form the executable.
                        foreach (string part in new[] { "7zS2.sfx", "config.txt", "Installer.7z" })
                        {
                            using (FileStream input = File.OpenRead(Path.Combine("temp2", part)))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }

                    if (!File.Exists(outputFile))
                    {
                        error = true;
                        AddLog("The autoextractible setup was not created", LogSeverity.Error);
                    }
                }
                else
                {
                    error = true;
                    AddLog("Cannot find the folder temp2", LogSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                AddLog(ex.Message, LogSeverity.Error);
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Recreates temp2 from empty, then runs 7z.exe to add the staged setup, batch file, config
        /// and optional certificate from temp1. It depends on PrepareFolderContent having placed
        /// those files under the same names.
        /// </summary>
        private bool CreateInstallerZip(string setupPath, string certifPath)
        {
            bool error = false;
            try
            {
                if (Directory.Exists("temp2"))
                {
                    AddLog("Delete temp2 folder", LogSeverity.Info);
                    Directory.Delete("temp2", true);
                }
                Directory.CreateDirectory("temp2");
                FileInfo fInfoSetup = new FileInfo(setupPath);
                string setupName = fInfoSetup.Name;

                AddLog("Zip content of temp1 to Installer.zip", LogSeverity.Info);
                var procStartInfo = new ProcessStartInfo(Path.Combine("ExternalLibs", "7z.exe"))
                {
                    Arguments = string.Format(@"a -t7z temp2{1}Installer.7z ""temp1{1}{0}"" temp1{1}setup.bat temp1{1}Wanpulse.config", setupName, Path.DirectorySeparatorChar)
                };

                // The certificate name is added only when a path was given, matching the copy made
                // in PrepareFolderContent.
                if(!string.IsNullOrEmpty(certifPath)){
                    FileInfo fInfoCertif = new FileInfo(certifPath);
                    string certifName = fInfoCertif.Name;
                    procStartInfo.Arguments += string.Format(" \"temp1{1}{0}\"", certifName, Path.DirectorySeparatorChar);
                }

                using (Process proc = new Process())
                {
                    proc.StartInfo = procStartInfo;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.Start();
                    // Blocks until 7z.exe exits. Its exit code is not read; success is judged only by
                    // whether the archive exists afterward.
                    proc.WaitForExit();
                }

                if (!File.Exists(Path.Combine("temp2", "Installer.7z")))
                {
                    error = true;
                    AddLog("The zip file was not created", LogSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                AddLog(ex.Message, LogSeverity.Error);
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Recreates temp1 from empty, because File.Copy throws when the destination exists. It
        /// then copies the setup, the batch template, the optional certificate and the filled
        /// config renamed back to the template's name.
        /// </summary>
        private bool PrepareFolderContent(string setupPath, string certifPath = null)
        {
            bool error = false;
            try
            {
                if (Directory.Exists("temp1"))
                {
                    AddLog("Delete temp1 folder", LogSeverity.Info);
                    Directory.Delete("temp1", true);
                }
                Directory.CreateDirectory("temp1");

                FileInfo fInfoSetup = new FileInfo(setupPath);
                string setupName = fInfoSetup.Name;
                string certifName = string.Empty;
                AddLog("Copy " + setupPath + "to temp1\\" + setupName, LogSeverity.Info);
                File.Copy(setupPath, Path.Combine("temp1", setupName));

                AddLog(@"Copy ExternalLibs\setup.bat to temp1\setup.bat", LogSeverity.Info);
                File.Copy(Path.Combine("ExternalLibs", "setup.bat"), Path.Combine("temp1", "setup.bat"));

                if (!string.IsNullOrEmpty(certifPath))
                {
                    FileInfo fInfoCertif = new FileInfo(certifPath);
                    certifName = fInfoCertif.Name;
                    File.Copy(certifPath, Path.Combine("temp1", certifName));
                    AddLog("Copy " + certifPath + "to temp1\\" + certifName, LogSeverity.Info);
                }
                
                AddLog(@"Copy Wanpulse2.config to temp1\Wanpulse.config", LogSeverity.Info);
                // Requires UpdateConfigFile to have written the filled config first. If it is
                // missing, this copy throws and the step reports failure.
                File.Copy(@"Wanpulse2.config", Path.Combine("temp1", "Wanpulse.config"));

                AddLog("Update setup.bat with correct setup name", LogSeverity.Info);
                // Substitutes the real file names into the batch script. Without a certificate,
                // {certifName} becomes an empty string.
                string setupBatContent = File.ReadAllText(Path.Combine("temp1", "setup.bat")).Replace("{setupName}", setupName).Replace("{certifName}", certifName);
                File.WriteAllText(Path.Combine("temp1", "setup.bat"), setupBatContent);
            }
            catch (Exception ex)
            {
                AddLog(ex.Message, LogSeverity.Error);
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Reads the template from the current directory and writes the filled copy under a
        /// separate name, so the template itself keeps its placeholders for later runs. A null
        /// value passed to string.Replace removes the placeholder. A missing template throws and is
        /// reported as failure.
        /// </summary>
        private bool UpdateConfigFile(string managerAddress, string tag1, string tag2, string tag3, string tag4, string tag5,
            string tagDyna1, string tagDyna2, string tagDyna3, string tagDyna4, string tagDyna5,
            string proxyUrl, string proxyUser, string proxyPwd)
        {
            bool error = false;
            try
            {
                // Deletes any copy left by an earlier run before writing the new one.
                if (File.Exists("Wanpulse2.config"))
                {
                    File.Delete("Wanpulse2.config");
                }

                File.WriteAllText("Wanpulse2.config", File.ReadAllText("Wanpulse.config")
                    .Replace("{MANAGER_ADDRESS}", managerAddress)
                    .Replace("{tag1}", tag1)
                    .Replace("{tag2}", tag2)
                    .Replace("{tag3}", tag3)
                    .Replace("{tag4}", tag4)
                    .Replace("{tag5}", tag5)
                    .Replace("{tagdyna1}", tagDyna1)
                    .Replace("{tagdyna2}", tagDyna2)
                    .Replace("{tagdyna3}", tagDyna3)
                    .Replace("{tagdyna4}", tagDyna4)
                    .Replace("{tagdyna5}", tagDyna5)
                    .Replace("{tagdyna4}", tagDyna4)
                    .Replace("{tagdyna5}", tagDyna5)
                    .Replace("{tagdyna4}", tagDyna4)
                    .Replace("{ProxyUrl}", proxyUrl)
                    .Replace("{ProxyUserName}", proxyUser)
                    .Replace("{ProxyPwd}", proxyPwd)
                    );
                AddLog("Config file updated", LogSeverity.Info);
            }
            catch (Exception ex)
            {
                AddLog(ex.Message, LogSeverity.Error);
                error = true;
            }
            return error;
        }
        
        /// <summary>
        /// Creates the folder, including missing parents, only when it is absent. CreateSetup does
        /// not call this, so callers run it before passing the same path as outputFolder.
        /// </summary>
        public void CreateOutPutFolder(string outpoutPath)
        {
            if (!Directory.Exists(outpoutPath))
            {
                Directory.CreateDirectory(outpoutPath);
            }
        }
        
        /// <summary>
        /// Removes both working folders and the filled config. It leaves the generated executable
        /// and Logs.txt in place. Exceptions are not caught here, so a locked file propagates to
        /// the caller.
        /// </summary>
        public void CleanTempFilesOandFolders()
        {
            if (Directory.Exists("temp1"))
            {
                AddLog("Delete temp1 folder", LogSeverity.Info);
                Directory.Delete("temp1", true);
            }

            if (Directory.Exists("temp2"))
            {
                AddLog("Delete temp2 folder", LogSeverity.Info);
                Directory.Delete("temp2", true);
            }

            if (File.Exists("Wanpulse2.config"))
            {
                AddLog("Delete Wanpulse2.config file", LogSeverity.Info);
                File.Delete("Wanpulse2.config");
            }
        }
    }
}
