/*
 * Chooses the user name and password a remediation task runs under, checks them, and prepares and
 * starts automation-policy runs. SelectCredentialsForExecution branches on the execution type.
 * Self-healing reads device or custom credentials from the DTORequest and falls back to defaults
 * that depend on how the agent is deployed. SelectCredentialsAndValidateUser wraps that choice
 * with an impersonation check of the chosen account. ExecuteAutomationPolicy calls
 * ValidateAutomationPolicyParams to decode the policy id and inputs and to resolve the run-as
 * user, then runs the policy only if the AM agent endpoint is present. The appliance config and
 * impersonator helper can be replaced through properties and fall back to defaults when unset.
 */
using System;
using System.Collections.Generic;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.framework.util;
using System.Diagnostics;
using System.Security.Principal;
using com.branovik.agent.script;
namespace com.branovik.agent.execution
{
    public class ExecutionUtility
    {
        /// <summary>
        /// Optional override for the appliance configuration. While it is null,
        /// ApplianceConfigInstance returns the ApplianceConfig.Instance singleton, so setting it
        /// changes which deploy type SelectDefaultCredentials sees.
        /// </summary>
        private IApplianceConfig applianceConfigInstance;
        /// <summary>
        /// Returned as ErrorMsg by SelectCredentialsAndValidateUser whenever an exception escapes
        /// credential selection or validation.
        /// </summary>
        public static string FAILED_DURING_CREDS_EVALUATION = "Task failed during credentials evaluation.";
        /// <summary>
        /// Becomes ValidationMessage when the parameter dictionary for the current execution type
        /// is empty, which makes ExecuteAutomationPolicy stop before contacting the AM agent.
        /// </summary>
        public static string AUTOMATION_POLICY_PARAMETES_INVALID = "Automation policy parameters are not valid";
        /// <summary>
        /// Key and value pair searched in CachedSelfHealingParameters; both are compared ignoring
        /// case, and a match switches the policy to run as the logged-on user.
        /// </summary>
        private static string KEY_RUN_AS_LOGGED_ON_USER = "useCustomCredentials";
        private static string VALUE_RUN_AS_LOGGED_ON_USER = "LoggedOnUser";
        /// <summary>
        /// Optional injected helper. While it is null, every read of GetImpersonatorUtil builds a
        /// fresh ImpersonatorUtil instead of caching one.
        /// </summary>
        private IImpersonatorUtil impersonatorUtil = null;
        /// <summary>
        /// This method selects the credentials to be used for remediation execution.
        /// </summary>
        /// <param name="remediationParameters"></param>
        /// <param name="Logger"></param>
        /// <param name="m_UserName"></param>
        /// <param name="m_Password"></param>
        public void SelectCredentialsForExecution(RemediationParameters remediationParameters, IAgentLog Logger, out string m_UserName, out string m_Password)
        {
            // The out parameters are cleared first because the helpers below take them by ref, and
            // C# requires a ref argument to be assigned before the call.
            m_UserName = null;
            m_Password = null;
            // Only SelfHealing and ServicePreExecution have their own branches. Every other
            // execution type goes straight to the default credentials.
            if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.SelfHealing)
            {
                SelectSHCredentialsForExecution(remediationParameters, Logger, ref m_UserName, ref m_Password);
            }
            else if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.ServicePreExecution)
            {
                SelectServicePreExecutionCredentials(remediationParameters, Logger, ref m_UserName, ref m_Password);
            }
            else
            {
                SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
            }
        }

        /// <summary>
        /// Resolves to exactly what SelectDefaultCredentials picks for the current deploy type.
        /// Unlike the self-healing path, it does not write the chosen name into ActivityResult.
        /// </summary>
        public void SelectServicePreExecutionCredentials(RemediationParameters remediationParameters, IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
        }

        /// <summary>
        /// This method selects the credentials to be used for self-healing execution.
        /// </summary>
        /// <param name="remediationParameters"></param>
        /// <param name="Logger"></param>
        /// <param name="m_UserName"></param>
        /// <param name="m_Password"></param>
        public void SelectSHCredentialsForExecution(RemediationParameters remediationParameters, IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            // Every branch ends with a value in m_UserName and m_Password. Missing or partial
            // credentials, an unknown selection, a null DtoRequest or any exception all fall back
            // to the default credentials instead of failing.
            try
            {
                // Each condition checks DtoRequest for null, so a null request fails all three
                // tests and reaches the final else branch, which logs an error and uses the
                // defaults.
                if (remediationParameters.DtoRequest != null && remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.Default)
                {
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("Will use Default credentials for execution. Agent will use Local System account and Probe will use install credentials.");
                    SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                }
                else if (remediationParameters.DtoRequest != null && remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.Device)
                {
                    // The Device and Custom choices read the same SHCustomUserName and
                    // SHCustomPassword fields. Both values must be non-empty; for example, a user
                    // name with an empty password drops to the defaults.
                    if (!string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomUserName) && !string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomPassword))
                    {
                        m_UserName = remediationParameters.DtoRequest.SHCustomUserName;
                        m_Password = remediationParameters.DtoRequest.SHCustomPassword;
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Using Device Credentials for execution. User Name: {0}", remediationParameters.DtoRequest.SHCustomUserName);
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled) Logger.Error(" *** ERROR *** Device credentials were not set. We will use Default credentials for execution. Agent will use Local System account and Probe will use install credentials.");
                        SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                    }
                }
                else if (remediationParameters.DtoRequest != null && remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.Custom)
                {
                    if (!string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomUserName) && !string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomPassword))
                    {
                        m_UserName = remediationParameters.DtoRequest.SHCustomUserName;
                        m_Password = remediationParameters.DtoRequest.SHCustomPassword;
                        if (Logger.IsInfoEnabled) Logger.InfoFormat("Using Custom Credentials for execution. User Name: {0}", remediationParameters.DtoRequest.SHCustomUserName);
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled) Logger.Error(" *** ERROR *** Custom credentials were not set properly. We will use Default credentials for execution.");
                        SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled) Logger.Error(" *** ERROR *** Not a single credentials option was selected. We will use Default credentials for execution.");
                    SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** Failed to select credentials for execution. We will use default credentials for the execution. Error: {0}", ex.StackTrace);
                SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
            }

            #region Set user name with which execution will occur
            // Runs after selection even when selection fell back. A null or empty name, as with
            // the Windows service default, leaves the existing ActivityResult.Username untouched.
            // A null ActivityResult throws here, and the catch only logs it.
            try
            {
                if (!string.IsNullOrEmpty(m_UserName))
                {
                    remediationParameters.ActivityResult.Username = m_UserName;
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** Failed to set user name with which execution occurred. Error: {0}", ex.StackTrace);
            }
            #endregion
        }

        /// <summary>
        /// This method selects the default credentials
        /// </summary>
        /// <param name="Logger"></param>
        /// <param name="m_UserName"></param>
        /// <param name="m_Password"></param>
        private void SelectDefaultCredentials(IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            // In the Windows service deployment both values are null, which the rest of this code
            // treats as running under the service's own account, per the log line. Every other
            // deploy type uses the install credentials from CredentialsConfig.
            if (ApplianceConfigInstance.GetDeployType == ApplianceConfig.AgentDeployType.WindowsService)
            {
                m_UserName = null;
                m_Password = null;
                if (Logger.IsInfoEnabled) Logger.Info("Agent will use Local System account for execution.");
            }
            else
            {
                m_UserName = CredentialsConfig.Instance.AgentUserName;
                m_Password = CredentialsConfig.Instance.AgentPassword;
                if (Logger.IsInfoEnabled) Logger.InfoFormat("Probe will use Install Credentials for execution. User Name: {0}", CredentialsConfig.Instance.AgentUserName);
            }
        }

        /// <summary>
        /// This method selects the credentials for execution and if required also validates the user has right to run process on device.
        /// </summary>
        /// <param name="remediationParameters"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public bool SelectCredentialsAndValidateUser(RemediationParameters remediationParameters, IAgentLog logger, out string m_UserName, out string m_Password, out string ErrorMsg)
        {
            // ErrorMsg is assigned inside the try, and again after the catch at the end of the
            // method, so the out parameter is assigned on every return path.
            m_UserName = null;
            m_Password = null;
            try
            {
                ErrorMsg = string.Empty;

                //select the credentials
                SelectCredentialsForExecution(remediationParameters, logger, out m_UserName, out m_Password);

                //validate user has the rights to run as, say for example admin on the windows device
                if (!string.IsNullOrEmpty(m_UserName) && !string.IsNullOrEmpty(m_Password))
                {
                    string _userDomain = string.Empty;
                    string _userName = string.Empty;
                    // The chosen name is split into the _userDomain and _userName values that
                    // CheckIfUserIsValid takes as separate arguments.
                    Utility.SplitUserNameIfRequired(m_UserName, ref _userDomain, ref _userName);
                    var iUtil = this.GetImpersonatorUtil;
                    var isUserValid = iUtil.CheckIfUserIsValid(_userDomain, _userName, m_Password);
                    if (!isUserValid)
                    {
                        // A rejected account is reported in two places, the out ErrorMsg and the
                        // activity result's Limited_output, before the method returns false.
                        ErrorMsg = Keys.ERRRO_INVALID_CREDENTIALS;
                        if (remediationParameters != null && remediationParameters.ActivityResult != null)
                        {
                            remediationParameters.ActivityResult.Limited_output = Keys.ERRRO_INVALID_CREDENTIALS;
                        }
                        if (logger.IsErrorEnabled) logger.ErrorFormat(" *** ERROR *** Execution failed. Error: {0}", Keys.ERRRO_INVALID_CREDENTIALS);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions only get logged here. Control then falls through to return false with
                // the generic FAILED_DURING_CREDS_EVALUATION message.
                if (logger.IsErrorEnabled) logger.ErrorFormat(" *** ERROR *** Task failed during credentials evaluation. Error: {0}", ex.StackTrace);
            }
            ErrorMsg = FAILED_DURING_CREDS_EVALUATION;
            return false;
        }

        /// <summary>
        /// This method prepulates activity result based on execution status
        /// </summary>
        /// <param name="activityResult"></param>
        /// <param name="status"></param>
        /// <param name="returnCode"></param>
        /// <param name="errorMessage"></param>
        /// <param name="logger"></param>
        public void PrepopulateActivityResultStatus(T_ActivityResult activityResult, string status, int returnCode, string errorMessage, IAgentLog logger)
        {
            // Message is replaced only when errorMessage is non-empty, so an empty result string
            // keeps any earlier message. Finish_time, Status and Return_code are always set. A
            // null activityResult throws, and the catch only logs it.
            try
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    activityResult.Message = errorMessage;
                }
                activityResult.Finish_time = DateTime.Now.ToUniversalTime();
                activityResult.Status = status;
                activityResult.Return_code = returnCode;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat(" *** ERROR *** Failed to prepopulate failed status. Error Message: {0} Error: {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Falls back to ApplianceConfig.Instance whenever the backing field is null. Setting null
        /// again restores that fallback.
        /// </summary>
        public IApplianceConfig ApplianceConfigInstance
        {
            get
            {
                if (this.applianceConfigInstance == null)
                {
                    return ApplianceConfig.Instance;
                }
                return applianceConfigInstance;
            }
            set
            {
                this.applianceConfigInstance = value;
            }
        }

        /// <summary>
        /// The fallback instance is not stored, so each read without an injected helper returns a
        /// new ImpersonatorUtil.
        /// </summary>
        public IImpersonatorUtil GetImpersonatorUtil
        {
            get
            {
                if (this.impersonatorUtil == null)
                {
                    return new ImpersonatorUtil();
                }
                return this.impersonatorUtil;
            }
            set
            {
                this.impersonatorUtil = value;
            }
        }

        /// <summary>
        /// Returns true only when policyExecution.Execute returns true. Failed validation, a
        /// missing AM agent endpoint and exceptions all return false with ErrorMsg explaining why.
        /// Execute may also set ErrorMsg by ref when it succeeds, and callers treat that as
        /// completed with errors.
        /// </summary>
        public bool ExecuteAutomationPolicy(RemediationParameters remediationParameters, DTORequest m_dtoRequest, IAgentLog Logger, out string ErrorMsg)
        {
            bool success = false;
            ErrorMsg = null;
            if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, ExecuteAutomationPolicy for script {1} started.", m_dtoRequest.TaskID, m_dtoRequest.SHSelectedScript);

            try
            {
                //Validate the given script parameters
                string ValidationMessage = null;
                AutomationManagerCommonIntegration.AMExecutionParameters _parameters = ValidateAutomationPolicyParams(remediationParameters, m_dtoRequest, Logger, out ValidationMessage);
                // An empty ValidationMessage is the only signal of valid parameters.
                // SelectCredentialsAndValidateUser sets it to string.Empty on success, so a
                // validated account passes this test.
                if (string.IsNullOrEmpty(ValidationMessage))
                {
                    //check the availability of AM agent and continue with automation policy execution
                    if (AutomationManager.Utilities.IntegrationPointManager.IsAmAgentEndpointPresent())
                    {
                        //all the credentials, if any, have been verified at this stage so any failures from here on will be those of script/connection errors
                        AutomationManager.ExecuteAutomationPolicy policyExecution = new AutomationManager.ExecuteAutomationPolicy(Logger);
                        success = policyExecution.Execute(remediationParameters, m_dtoRequest.TaskID.ToString(), _parameters, ref ErrorMsg);
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskId : {0}, ExecuteAutomationPolicy is aborted. Error: AM Agent is not present", m_dtoRequest.TaskID);
                        ErrorMsg = "AM Agent is not present";
                    }
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("TaskId : {0}, ExecuteAutomationPolicy completed", m_dtoRequest.TaskID);
                }
                else
                {
                    //some critical false indicators were found and the policy can not continue with execution
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskId : {0}, ExecuteAutomationPolicy parameters are not valid. Error: {1}", m_dtoRequest.TaskID, ValidationMessage);
                    ErrorMsg = ValidationMessage;
                }

            }
            catch (Exception ex)
            {
                // Any exception from validation or execution leaves success false, and its message
                // becomes ErrorMsg.
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskId : {0},  ExecuteAutomationPolicy {1} failed. Error(s) - {2}", m_dtoRequest.TaskID, m_dtoRequest.SHSelectedScript, ex.Message);
                ErrorMsg = ex.Message;
            }

            return success;
        }

        /// <summary>
        /// Returns null with ValidationMessage set when the parameters cannot be used. Otherwise it
        /// returns the policy id, decoded task inputs, file length and digest, and either the
        /// run-as-logged-on-user flag or validated credentials.
        /// </summary>
        private AutomationManagerCommonIntegration.AMExecutionParameters ValidateAutomationPolicyParams(RemediationParameters remediationParameters, DTORequest m_dtoRequest, IAgentLog Logger, out string ValidationMessage)
        {
            try
            {
                ValidationMessage = null;
                Dictionary<string, string> spParameters = m_dtoRequest.AutomationPolicySHParams;
                Dictionary<string, string> sepreParameters = m_dtoRequest.ServicePreExecutionAutomationPolicyParams;
                // Each emptiness check applies only to its own execution type. A self-healing task
                // with an empty pre-execution dictionary still passes. A null dictionary throws,
                // and the catch below turns that into the generic validation message.
                if (spParameters.Count < 1 && remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.SelfHealing)
                {
                    ValidationMessage = AUTOMATION_POLICY_PARAMETES_INVALID;
                    if (Logger.IsErrorEnabled) Logger.FatalFormat(" *** ERROR *** Self-healing execution will fail because automation policy parameters are not valid", m_dtoRequest.TaskID);
                    return null;
                }
                if (sepreParameters.Count < 1 && remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.ServicePreExecution)
                {
                    ValidationMessage = AUTOMATION_POLICY_PARAMETES_INVALID;
                    if (Logger.IsErrorEnabled) Logger.FatalFormat(" *** ERROR *** Service pre-execution will fail because automation policy parameters are not valid", m_dtoRequest.TaskID);
                    return null;
                }

                string policyId = null;
                string taskInputParamsString = null;
                if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.SelfHealing)
                {
                    // Keys are matched exactly, including case. A key that is absent leaves
                    // policyId or taskInputParamsString null, and that null is passed to the
                    // AMExecutionParameters constructor. The task parameters arrive Base64 encoded
                    // and are decoded to a UTF-8 string.
                    foreach (var item in spParameters.Keys)
                    {
                        if (item.Equals("automationPolicyUUID")) { policyId = spParameters[item]; }
                        else if (item.Equals("automationmanagertaskparameters"))
                        {
                            taskInputParamsString = Utility.Base64DecodeUTF8(spParameters[item]);
                        }
                    }
                }
                else if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.ServicePreExecution)
                {
                    // Same extraction as above, reading the keys that carry the
                    // PreServiceExecution_ prefix from the pre-execution dictionary.
                    foreach (var item in sepreParameters.Keys)
                    {
                        if (item.Equals("PreServiceExecution_automationPolicyUUID")) { policyId = sepreParameters[item]; }
                        else if (item.Equals("PreServiceExecution_automationmanagertaskparameters"))
                        {
                            taskInputParamsString = Utility.Base64DecodeUTF8(sepreParameters[item]);
                        }
                    }
                }

                AutomationManagerCommonIntegration.AMExecutionParameters _parameters = new AutomationManagerCommonIntegration.AMExecutionParameters(policyId, taskInputParamsString);
                // The script file length and digest are copied from the request so the policy file
                // can be checked against them downstream.
                _parameters.PolicyFileLength = m_dtoRequest.ScriptFileLength;
                _parameters.PolicyFileDigest = m_dtoRequest.ScriptFileDigest;

                //run the policy in the context of the logged on user when the task carries that flag
                if (Logger.IsDebugEnabled) Logger.Debug("JAN3 ValidateAutomationPolicyParams: checking for runAsLoggedInUser flag");
                // Pairs with a null entry, key or value are skipped. The loop stops at the first
                // match; for example, key USECUSTOMCREDENTIALS with value loggedonuser matches
                // because both comparisons ignore case.
                T_KeyValuePair[] cachedParameters = m_dtoRequest.CachedSelfHealingParameters;
                if (cachedParameters != null)
                {
                    foreach (T_KeyValuePair pair in cachedParameters)
                    {
                        if (pair != null && !string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value)
                            && string.Compare(pair.Key, KEY_RUN_AS_LOGGED_ON_USER, true) == 0
                            && string.Compare(pair.Value, VALUE_RUN_AS_LOGGED_ON_USER, true) == 0)
                        {
                            if (Logger.IsDebugEnabled) Logger.Debug("JAN3 ValidateAutomationPolicyParams: found runAsLoggedInUser flag");
                            _parameters.RunAsLoggedOnUser = true;
                            break;
                        }
                    }
                }

                // Credentials are selected and validated only when the policy is not running as
                // the logged-on user. With the flag set, no account check runs and Credential
                // stays unset.
                if (!_parameters.RunAsLoggedOnUser)
                {
                    if (Logger.IsDebugEnabled) Logger.Debug("JUN2 ValidateAutomationPolicyParams: looking for other creds");
                    string UserName = null;
                    string Password = null;
                    //validate the user has rights to perform execution under current scenario
                    bool isValidUser = SelectCredentialsAndValidateUser(remediationParameters, Logger, out UserName, out Password, out ValidationMessage);
                    // On failure the callee has already written its error text into
                    // ValidationMessage through the out parameter, so returning null is enough for
                    // the caller to abort.
                    if (!isValidUser)
                    {
                        return null;
                    }
                    // Credential is attached only when both values are present. The null default
                    // credentials of the Windows service deployment leave it unset.
                    if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
                    {
                        string _userDomain = string.Empty;
                        string _userName = string.Empty;
                        Utility.SplitUserNameIfRequired(UserName, ref _userDomain, ref _userName);
                        _parameters.Credential = new AutomationManagerCommonIntegration.Credentials(_userDomain, _userName, Password);
                    }
                }
                return _parameters;
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** Faild to validate automation policy parameters. Error: {0}", ex.StackTrace);
            }
            // Reached only through the catch. This message is set after logging and overwrites
            // whatever the callee wrote before the exception.
            ValidationMessage = "AutomationPolicy parameters are not valid";
            return null;
        }
    }
}
