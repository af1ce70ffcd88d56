/*
 * Runs a pre-monitoring action for one task against a target address, only when
 * isPreMonitoringEnabled is true. It builds an activity result and RemediationParameters of type
 * ServicePreExecution, and may move the task's next start time past the execution timeout. It then
 * sends SHType "runscript" to ExecuteScript or "automationpolicy" to ExecutionUtility and maps the
 * outcome to a status and return code. Finally it marks the request for submission and resets its
 * scan interval to the static actual interval.
 */
using System;
using System.Security.Principal;
using com.branovik.agent.framework.util;
using com.branovik.agent.script;
using com.branovik.agent.framework;

namespace com.branovik.agent.execution
{
    public class PreMonitoringExecution
    {
        /// <summary>
        /// A single static logger shared by every instance, which also serves as the logger handed
        /// to ExecuteScript and ExecutionUtility.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(PreMonitoringExecution)));

        private void ExecutePreMonitoringAction(com.branovik.agent.framework.DTORequest m_dtoRequest, DTOResponse m_dtoResponse, string TargetIP)
        {
            bool isPreMonitoringEnabled = false;
            if (isPreMonitoringEnabled)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("*****************************************************");
                    Logger.InfoFormat("Starting to execute pre monitoring action. Task ID: {0}", m_dtoRequest.TaskID);
                    Logger.Info("*****************************************************");
                    Logger.InfoFormat("Target: {0}", TargetIP);
                }

                var resultLogUrl = "";
                // The user name starts as "Local System". ExecutionUtility's pre-execution
                // credential path never overwrites it, so it stays that way unless the execution
                // helper changes it.
                var activityResult = new framework.serverproxy.T_ActivityResult
                {
                    Start_time = DateTime.Now.ToUniversalTime(),
                    DeviceURI = TargetIP,
                    Username = "Local System"
                };

                var remediationParameters = new RemediationParameters()
                {
                    ActivityResult = activityResult,
                    DtoRequest = m_dtoRequest,
                    ExecutionTypeSelection = RemediationParameters.ExecutionType.ServicePreExecution,
                    ResultsOutputFileUncompressedLimitSize = m_dtoRequest.SHResultsOutputFileUncompressedLimitSize,
                    ResultsOutputLimitSize = m_dtoRequest.SHResultsOutputLimitSize,
                    ExecutionTimeOutInMinutes = m_dtoRequest.SHExecutionTimeOutInHours * 60
                };

                // The difference of two DateTime.Now readings is roughly the timeout itself; for
                // example, 2 hours gives about 7200 seconds.
                var timeSpan = DateTime.Now.AddHours(remediationParameters.DtoRequest.SHExecutionTimeOutInHours) - DateTime.Now;
                // ActualScanInterval is compared against seconds. With an interval of 3600 and a 2
                // hour timeout, 3600 < 7200, so the next start moves to about 122 minutes from
                // now. That keeps a new scan from starting while this action can still be running.
                if (m_dtoRequest.ActualScanInterval < timeSpan.TotalSeconds)
                {
                    m_dtoRequest.UpdateNextStartTime_Specific(DateTime.UtcNow.AddMinutes(timeSpan.TotalMinutes + 2));
                }

                var executionUtility = new ExecutionUtility();
                // SHType is matched case-sensitively, and any other value is only logged, leaving
                // activityResult without a status.
                switch (m_dtoRequest.SHType)
                {
                    case "runscript":
                        {
                            ExecuteScript execScript = new ExecuteScript(m_dtoRequest.TaskID.ToString(), Logger);
                            var executionResult = execScript.Execute(remediationParameters, m_dtoRequest.SHSelectedScript, TargetIP, m_dtoRequest.SHCommandLine, m_dtoRequest.ScriptFileDigest, executionUtility, out resultLogUrl);
                            if (executionResult)
                            {
                                // Success with no output text counts as a full success. Success
                                // with text is recorded as completed with errors, with the failure
                                // code and the text as the message.
                                if (string.IsNullOrEmpty(resultLogUrl))
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, resultLogUrl, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, resultLogUrl, Logger);
                                }
                            }
                            else
                            {
                                // A timeout is recognised only when the returned text equals the
                                // script timeout message exactly, and it gets the timeout error
                                // code instead of the generic failure code.
                                if (resultLogUrl == RemediationKeys.SCRIPT_EXECUTION_TIME_OUT_MESSAGE)
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, resultLogUrl, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, resultLogUrl, Logger);
                                }
                            }
                            break;
                        }
                    case "automationpolicy":
                        {
                            if (executionUtility.ExecuteAutomationPolicy(remediationParameters, m_dtoRequest, Logger, out resultLogUrl))
                            {
                                if (string.IsNullOrEmpty(resultLogUrl))
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, resultLogUrl, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, resultLogUrl, Logger);
                                }
                            }
                            else
                            {
                                // The policy path uses its own timed-out message constant,
                                // compared the same way as the script timeout above.
                                if (resultLogUrl == RemediationKeys.AUTOMATION_POLICY_TIMED_OUT)
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, resultLogUrl, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, resultLogUrl, Logger);
                                }
                            }
                            break;
                        }
                    default:
                        {
                            if (Logger.IsErrorEnabled) Logger.ErrorFormat("Invalid type was provided for Pre Monitoring Execution: {0}", m_dtoRequest.SHType);
                            break;
                        }
                }

                // Runs for every SHType, including invalid ones. The request is flagged for
                // submission and its scan interval is reset to the static actual interval,
                // replacing the pushed-back start time set earlier.
                m_dtoRequest.Submit = true;
                m_dtoRequest.setScanInterval(m_dtoRequest.ActualScanInterval, DTORequest.ScanIntervalType.Static);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("*********************************************************************");
                    Logger.InfoFormat("Finished executing pre monitoring action. Task ID: {0}", m_dtoRequest.TaskID);
                    Logger.Info("*********************************************************************");
                }
            }
            else
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Task with ID: {0} was not configured for pre monitoring execution.", m_dtoRequest.TaskID);
                return;
            }
        }
    }
}
