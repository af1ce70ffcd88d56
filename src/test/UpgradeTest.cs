using System;
using System.Collections;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.factory;

namespace com.branovik.agent.test
{
	public class UpgradeTest : TestFrameworkComponent
    {
    
		/// <summary>
		/// Holds the settings for one test case as FillTestData reads them. upgradeType starts at
		/// 0, and RunTest adds no task or service id for that value.
		/// </summary>
		public class UpgradeTestData : TestFrameworkData
		{
			public UpgradeTestData()
			{
				upgradeType = 0;
			}
			public int upgradeType;
			public string upgradeVersion;
			public string AgentinstallName;
			public string AgentinstallURL;
			public string AgentinstallSHA1;
			public string AgentinstallSize;
			public string allowReboot;
        }
        
        public override TestFrameworkData CreateTestData()
		{
			return new UpgradeTestData();
		}
		
		/// <summary>
		/// Each call handles one "key=value" line and stores the value in the matching field.
		/// Unknown keys are ignored, and a repeated key overwrites the earlier value.
		/// </summary>
		public override void FillTestData(TestFrameworkData theData, string line)
		{
			UpgradeTestData realData = theData as UpgradeTestData;
			
			int tmpValue;
			// Split at the first '=' only, so a value that itself holds '=' (such as a query string
			// in the URL) is kept whole; a line with an empty key or value is ignored.
			String[] thisLine = line.Split(new char[]{'='}, 2, StringSplitOptions.RemoveEmptyEntries);
			if(thisLine.GetLength(0) == 2)
			{
				String key = thisLine[0].Trim(), value = thisLine[1].Trim();
			
				if(key.CompareTo("upgradeType") == 0)
				{
					try
					{
						// "upgradeType = 2" gives the key "upgradeType" and the value "2", so the
						// field becomes 2. A non-integer value such as "two" makes TryParse return
						// false, so the field keeps its previous value.
						if (Int32.TryParse(value, out tmpValue))
						{
							realData.upgradeType = tmpValue;
						}
					}
					catch(Exception)
					{
						//don't do anything
					}
				}
				else if(key.CompareTo("upgradeVersion") == 0)
				{
					realData.upgradeVersion = value;
				}
				else if(key.CompareTo("AgentinstallName") == 0)
				{
					realData.AgentinstallName = value;
				}	
				else if(key.CompareTo("AgentinstallURL") == 0)
				{
					realData.AgentinstallURL = value;
				}	
				else if(key.CompareTo("AgentinstallSHA1") == 0)
				{
					realData.AgentinstallSHA1 = value;
				}	
				else if(key.CompareTo("AgentinstallSize") == 0)
				{
					realData.AgentinstallSize = value;
				}	
				else if(key.CompareTo("allowReboot") == 0)
				{
					realData.allowReboot = value;
				}	
			}
		}
		
		/// <summary>
		/// Builds a parameter table from the test data and wraps it in a request that is scheduled
		/// to run once now. It then loads the upgrade module by DLL and class name and executes it
		/// synchronously.
		/// </summary>
		public override bool RunTest(TestFrameworkData theData){
			
			bool result = true;
			
			Hashtable dtoParam = new Hashtable();
			UpgradeTestData realData = theData as UpgradeTestData;

			// Type 1 and type 2 pick different task and service ids. Any other type adds neither
			// key.
			if(realData.upgradeType==1)
			{
				dtoParam.Add(Keys.TASK_ID, 0);
				dtoParam.Add(Keys.SERVICE_ID, 200.ToString());
            }	
            else if(realData.upgradeType==2)
            {
           		dtoParam.Add(Keys.TASK_ID, 203);
				dtoParam.Add(Keys.SERVICE_ID, ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            }
			
			// Hashtable.Add throws on a duplicate key, so each key must be added only once. Fields
			// never set by FillTestData are passed as null values.
			dtoParam.Add("Version", realData.upgradeVersion);
			dtoParam.Add("WinNTAgentInstallName", realData.AgentinstallName);
			dtoParam.Add("WinNTAgentInstallURL", realData.AgentinstallURL);
			dtoParam.Add("WinNTAgentInstallSHA1", realData.AgentinstallSHA1);
			dtoParam.Add("WinNTAgentInstallSize", realData.AgentinstallSize);
			dtoParam.Add("Option4Value", realData.allowReboot);
            
            DTORequest request = new DTORequest(dtoParam);
			request.setScheduler("OnceNow", (IAgentLog)null);
           
			NBaseModule module = InstanceFactory.GetInstanceOfClass("upgradeModule.dll", "com.branovik.agent.module.upgrade.Upgrade");

			module.Execute(request);
			
			// result never becomes false, so the test passes unless an exception escapes.
			return result;
		}
    
    }
}
