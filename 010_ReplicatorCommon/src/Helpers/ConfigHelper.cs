/*
 * Reads and edits the application's top-level configuration values through the JSON provider of an
 * IConfigurationRoot. ModifyConfig backs up config.json into a backup subfolder and checks that
 * every requested key already exists with a non-empty value. It then rewrites the file's text line
 * by line and restores the backup only when writing the file fails. The two getters read the same
 * provider without touching the file. Every public method logs the error message before
 * rethrowing.
 */
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using ReplicatorCommon.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ReplicatorCommon.Helpers
{
    /// <summary>
    /// Class that represents static helper methods for modifying configuration files
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Method for setting configuration parameters using json file
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="workingDir">Current worikng dir of the application</param>
        /// <param name="configurationModels">List with configuration parameters</param>
        /// <param name="configuration">Current configuration parameters</param>
        public static void ModifyConfig(ILog logger,string workingDir, List<ConfigurationModel> configurationModels, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Set only when writing the file fails, so the catch below restores the backup only
            // when the file may have been partly written; earlier failures leave config.json
            // untouched.
            bool backupData = false;
            string configPath = Path.Combine(workingDir, "config.json");
            string backupPath = Path.Combine(workingDir, "backup", "config.json");

            try
            {
                logger.LogInfo($"ModifyConfig method started");

                // The backup is taken before the arguments are checked, so even a call with empty
                // arguments overwrites backup/config.json with the current file.
                CreateConfigBackup(configPath, backupPath);

                List<ConfigurationModel> currentConfigParams = new List<ConfigurationModel>();

                List<KeyValuePair<string, string>> toModifyConfigParams = new List<KeyValuePair<string, string>>();

                // Picks the first JSON provider; the cast requires configuration to be an
                // IConfigurationRoot, otherwise an InvalidCastException is logged and rethrown.
                var provider = ((Microsoft.Extensions.Configuration.IConfigurationRoot)configuration).Providers.FirstOrDefault(s => s is Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider);

                if (configurationModels == null || !configurationModels.Any())
                {
                    throw new ArgumentException("Incorrect configuration arguments");
                }

                foreach (var pair in configurationModels)
                {
                    toModifyConfigParams.Add(new KeyValuePair<string, string>(pair.Key, pair.Value));
                    logger.LogInfo($"Config parameter '{pair.Key}' new value: {pair.Value}");
                }

                if (provider == null)
                {
                    throw new ArgumentException("Getting configuration providers failed.");
                }
                // With an empty prefix and a null parent path this yields the root's child keys,
                // so only top-level keys are seen; a section key has no value of its own and is
                // dropped by the empty check.
                foreach (var configParam in provider.GetChildKeys(Enumerable.Empty<string>(), null))
                {
                    string innerText;
                    provider.TryGet(configParam, out innerText);
                    if (!String.IsNullOrEmpty(innerText))
                    {
                        currentConfigParams.Add(new ConfigurationModel() { Key = configParam, Value = innerText });
                    }
                }

                // Finds requested keys missing from the current values, compared case-sensitively;
                // if A and B are requested and only A is present, the result is B and the
                // exception below fires before the file is read.
                var comparingResult = configurationModels.Select(s => s.Key).Except(currentConfigParams.Select(s => s.Key));

                if (comparingResult.Any())
                {
                    throw new ParameterNotFoundInConfigException($"Parameters: {StringHelper.IEnumerableToString(comparingResult, ", ")} was not found in configuration file");
                }

                string[] textLines = FileHelper.ReadAllLines(configPath);

                // Each pair makes a full pass over all lines, and each pass sees the lines already
                // rewritten by earlier pairs.
                foreach (var pair in toModifyConfigParams)
                {
                    if (currentConfigParams.Any(s => s.Key == pair.Key))
                    {
                        // Tracks the position because foreach yields no index; assigning array
                        // elements while iterating over an array is allowed.
                        var textLineIndex = 0;
                        foreach (var line in textLines)
                        {
                            try
                            {
                                // The quote character is passed as the delimiter, and the
                                // replacement works on the raw line text rather than on parsed
                                // JSON.
                                textLines[textLineIndex] = StringHelper.ReplaceValuesBetweenCharacters("\"", line, pair);
                            }
                            catch (Exception ex)
                            {
                                // A line that fails keeps its previous text and the loop
                                // continues, so a failure here neither stops the write nor
                                // triggers a restore.
                                logger.LogError($"Config modification failed. Message: {ex.Message}");
                            }
                            textLineIndex++;
                        }
                    }
                }

                try
                {
                    //Write modified text lines
                    FileHelper.WriteAllLines(textLines, configPath);

                    logger.LogInfo("Config was modified successfully.");
                }
                catch (Exception)
                {
                    // Marks that the file may have been partly written, so the outer catch
                    // restores it.
                    backupData = true;
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
                if (backupData)
                {
                    // If the backup file is missing, this throws FileNotFoundException, which then
                    // replaces the original exception.
                    RestoreConfigbackup(configPath, backupPath);
                    logger.LogInfo($"Config file was restored from backup file: '{backupPath}'");
                }
                throw;
            }
        }

        /// <summary>
        /// Method returns configuration parameters
        /// </summary>
        /// <returns></returns>
        public static List<ConfigurationModel> GetAllConfigurationParameters(ILog logger, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            List<ConfigurationModel> configParams = new List<ConfigurationModel>();

            // This cast sits outside the try, so a configuration that is not an IConfigurationRoot
            // throws without being logged.
            var configRoot = (Microsoft.Extensions.Configuration.IConfigurationRoot)configuration;
            try
            {
                var provider = configRoot.Providers.FirstOrDefault(s => s is Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider);

                if (provider == null)
                {
                    throw new ArgumentException("Getting configuration providers failed.");
                }

                // Same enumeration as in ModifyConfig: top-level keys whose values are non-empty.
                foreach (var configParam in provider.GetChildKeys(Enumerable.Empty<string>(), null))
                {
                    string innerText;
                    provider.TryGet(configParam, out innerText);
                    if (!string.IsNullOrEmpty(innerText))
                    {
                        configParams.Add(new ConfigurationModel() { Key = configParam, Value = innerText });
                    }
                }

                return configParams;

            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Method for obtaining config parameter by name
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="configuration">Configuration instance</param>
        /// <param name="parameterName">Name of the parameter should be obtained</param>
        /// <returns>ConfigurationModel instance</returns>
        public static ConfigurationModel GetConfigurationParameterByName(ILog logger, Microsoft.Extensions.Configuration.IConfiguration configuration, string parameterName)
        {
            try
            {
                var provider = ((Microsoft.Extensions.Configuration.IConfigurationRoot)configuration).Providers.FirstOrDefault(s => s is Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider);
                if (provider == null)
                {
                    throw new ArgumentException("Getting configuration providers failed.");
                }
                foreach (var configParam in provider.GetChildKeys(Enumerable.Empty<string>(), null))
                {
                    string innerText;
                    provider.TryGet(configParam, out innerText);
                    // Keys are compared with ==, so the match is case-sensitive, and a key with an
                    // empty value counts as absent.
                    if (!String.IsNullOrEmpty(innerText) && configParam == parameterName)
                    {
                        return new ConfigurationModel() { Key = configParam, Value = innerText };
                    }
                }

                // Reached when no key matched; the catch below logs and rethrows this exception
                // like any other.
                throw new ParameterNotFoundInConfigException($"Parameter with name '{parameterName}' was not found in config file");
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Method creates backup copy of config file, creating backup directory if it was not created
        /// </summary>
        /// <param name="currentConfigPath">Path of current config file</param>
        /// <param name="backupPath">Path of backup file</param>
        private static void CreateConfigBackup(string currentConfigPath, string backupPath)
        {
            var backupDirPath = FileHelper.GetDirectoryName(backupPath);
            // A missing config.json stops ModifyConfig here, before any backup is made.
            if (!FileHelper.FileExists(currentConfigPath))
            {
                throw new FileNotFoundException($"Config file by path '{currentConfigPath}' wasn't found");
            }

            if (!FileHelper.DirectoryExists(backupDirPath))
            {
                FileHelper.CreateDirectory(backupDirPath);
            }

            FileHelper.CreateEmptyFile(backupPath, 0);//Create backup file if it does not exists
            FileHelper.CopyFile(currentConfigPath, backupPath, true);//Create copy of current config file
        }

        private static void RestoreConfigbackup(string currentConfigPath, string backupPath)
        {
            if (!FileHelper.FileExists(backupPath))
            {
                throw new FileNotFoundException($"Config file by path '{backupPath}' wasn't found");
            }
            // A deleted config.json is recreated before the copy, so restoring works whether or
            // not the file still exists.
            if (!FileHelper.FileExists(currentConfigPath))
            {

                FileHelper.CreateEmptyFile(currentConfigPath, 0);//Create config file if it does not exists
            }
            FileHelper.CopyFile(backupPath, currentConfigPath, true);//Restore config file from backup
        }
    }
}
