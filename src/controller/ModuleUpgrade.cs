/*
 * Brings the DLLs in the module folder in line with a list of module descriptions by installing
 * those that are missing or older than the listed version. Each needed file is downloaded into a
 * temporary folder, checked against the SHA-1 digest that ServiceToDllMap holds for that file
 * name, copied over the module file, and the temporary copy is then deleted. Modules whose copy
 * fails are gathered into a single upgrade task request, which is added to the caller's task table
 * while that table's lock is held for the whole run.
 */
using System;
using System.IO;
using System.Collections;
using System.Resources;
using log4net;

using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.commandprocessor;
using com.branovik.agent.factory;
using com.branovik.agent.controller.pluginadapter;


namespace com.branovik.agent.controller
{
	public class ModuleUpgrade
	{
		private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ModuleUpgrade)), null, null);
		
		/// <summary>
		/// Returns false only when an exception escapes the per-module steps, such as a malformed
		/// version string; that also stops the modules that follow. A failed copy does not change
		/// the result and instead adds the module to the upgrade task.
		/// </summary>
		public bool UpdateModuleUpgradeTask(T_MMS_Module[] moduleArray, Hashtable mTaskTable, string dllPathTemp, string dllPathModule)
		{
			bool returnValue = true;

			try
			{
                logger.Debug("ModuleUpgrade.updateModuleUpgradeTask() : Begin");

				logger.Info("Preparing to create a module upgrade task ...");

                // Other code that locks the same table waits through every download and copy
                // below, not just through the final insert.
                lock (mTaskTable)
                {
                    Hashtable upgrademodules = new Hashtable();
                    Hashtable versionList = new Hashtable();
                    String localPath;
                    String modulePath;
                    String onDiskVersionString = null;
                    FileIOHelper fio;
                    Version designedVersion;
                    Version onDiskVersion;

                    logger.Info("Generating a upgrade list ...");

                    foreach (T_MMS_Module module in moduleArray)
                    {
                        // versionList serves only as a set of file names already handled, so a
                        // repeated entry for a module that got a version check is skipped.
                        if (versionList[module.Filename] == null)
                        {
                            localPath = Path.Combine(dllPathTemp, module.Filename);
                            modulePath = Path.Combine(dllPathModule, module.Filename);
                            // A module missing from the module folder is installed without any
                            // version comparison; after a successful copy, continue skips the
                            // checks below.
                            if (!File.Exists(modulePath))
                            {
                                FileDownloader.DownloadFromServer(module.DownloadPath, localPath);
                                if (SHA1Helper.VerifySha1(localPath, ServiceToDllMap.Instance.getSHA1digest(module.Filename), logger))
                                {
                                    try
                                    {
                                        File.Copy(localPath, modulePath, true);
                                        fio = new FileIOHelper();
                                        fio.DeleteFile(localPath, logger);
                                        continue;
                                    }
                                    catch (Exception copyEx)
                                    {
                                        logger.ErrorFormat("Failed to copy  {0}->{1} with error:{2}", localPath, modulePath, copyEx.Message);
                                        upgrademodules[module.Filename] = module;
                                        logger.InfoFormat("Added {0} to Upgrade Task module list", localPath);
                                        continue;
                                    }
                                }
                            }

                            onDiskVersionString = FileIOHelper.FileVersion(modulePath);
                            if (onDiskVersionString == null)
                            {
                                onDiskVersionString = "0.0.0.0";
                            }

                            // new Version throws on a string that is not two to four numeric
                            // parts; the outer catch then returns false.
                            designedVersion = new Version(module.Version);
                            onDiskVersion = new Version(onDiskVersionString);

                            if (designedVersion > onDiskVersion)
                            {
                                logger.InfoFormat("UpdateModuleUpgradeTask: The module dll {0} is out of date. Version mismatch. Downloading the dll file.", module.Filename);
                                FileDownloader.DownloadFromServer(module.DownloadPath, localPath);
                                if (SHA1Helper.VerifySha1(localPath, ServiceToDllMap.Instance.getSHA1digest(module.Filename), logger))
                                {
                                    try
                                    {
                                         File.Copy(localPath, modulePath, true);
                                         fio = new FileIOHelper();
                                         fio.DeleteFile(localPath, logger);
                                    }
                                    catch (Exception copyEx)
                                    {
                                        logger.ErrorFormat("Failed to copy  {0}->{1} with error:{2}", localPath, modulePath, copyEx.Message);
                                        upgrademodules.Add(module.Filename, module);
                                        logger.InfoFormat("Added {0} to Upgrade Task module list", localPath);
                                    }
                                }
                            }

                            versionList.Add(module.Filename, onDiskVersionString);
                        }
                    }

                    if (upgrademodules.Count > 0)
                    {
                        BuildUpgradeTaskRequest(upgrademodules, mTaskTable);
                    }

                    upgrademodules.Clear();
                    versionList.Clear();
                }

                logger.Debug("ModuleUpgrade.updateModuleUpgradeTask() : End");
			}
			catch (Exception e)
			{
				returnValue = false;
				logger.Error("Failed to create a module upgrade task.", e);
			}

			return returnValue;
		}

		/// <summary>
		/// Collects the module file names in Hashtable enumeration order, which is not defined,
		/// builds one upgrade request from them, and stores it under its TaskID as a string. If
		/// that ID is already in the table, the new request is dropped.
		/// </summary>
		public void BuildUpgradeTaskRequest(Hashtable upgrademodules, Hashtable mTaskTable)
		{
			logger.Info("Faking a module upgrade task ...");
            
			String[] moduleFilenameList = new String[upgrademodules.Count];
			int index = 0;
			foreach(T_MMS_Module module in upgrademodules.Values)
			{
				moduleFilenameList[index++] = module.Filename;
			}

			DTORequest dtor =  DTORequestBuilder.BuildUpgradeTaskRequest(moduleFilenameList);
			logger.Info("Built an upgrade task request");
        
			String upgradeTaskId = dtor.TaskID.ToString();

			if(mTaskTable[upgradeTaskId] == null)
			{
				mTaskTable.Add(upgradeTaskId, dtor);
			}
		
			logger.Debug("Added upgrade task to queue with ID: " + upgradeTaskId);
		}
	}
}
