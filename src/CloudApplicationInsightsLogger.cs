using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace GarmeTor
{
    /// <summary>
    /// Sends usage and error telemetry only while CloudEnviromentRequest is true; otherwise every
    /// call here returns without doing anything.
    /// </summary>
    public class CloudApplicationInsightsLogger : IDisposable, ICloudApplicationInsightsLogger
    {
        private TelemetryClient telemetry;
        private Dictionary<string, bool> operationExceptions;
        public Dictionary<string, bool> OperationExceptions
        {
            get { return operationExceptions; }
            set { operationExceptions = value; }
        }
        private bool _CloudEnviromentRequest;
        public bool CloudEnviromentRequest
        {
            get { return _CloudEnviromentRequest; }
            set { _CloudEnviromentRequest = value; }
        }

        public string InstrumentationKey
        {
            get 
            {
                return telemetry.InstrumentationKey;
            }
            set  
            {
                telemetry.InstrumentationKey = value;
            }
        }

        /// <summary>
        /// The instrumentation key decides which Application Insights resource receives the data;
        /// the parameterless overload leaves it unset.
        /// </summary>
        public CloudApplicationInsightsLogger(string instrumentationKey)
        {
            telemetry = new Microsoft.ApplicationInsights.TelemetryClient();
            telemetry.InstrumentationKey = instrumentationKey;
            operationExceptions = new Dictionary<string, bool>();
        }
        public CloudApplicationInsightsLogger()
        {
            telemetry = new Microsoft.ApplicationInsights.TelemetryClient();
            operationExceptions = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Returns null when cloud telemetry is off, so callers must handle a null holder before
        /// passing it on.
        /// </summary>
        public IOperationHolder<RequestTelemetry> StartTelemetryOperation(string methodName, string subkey, string loginToken)
        {
            if (_CloudEnviromentRequest)
            {
                // Each operation carries the subkey and login token as custom properties so
                // requests can be grouped per installation and session.
                RequestTelemetry operationRequest = new RequestTelemetry { Name = methodName };
                operationRequest.Properties.Add("Subkey", subkey);
                operationRequest.Properties.Add("loginToken", loginToken);
                return telemetry.StartOperation(operationRequest);
            }
            return null;
        }

        /// <summary>
        /// Must be given the holder returned by StartTelemetryOperation; with telemetry off nothing
        /// is stopped.
        /// </summary>
        public void StopOperation(IOperationHolder<RequestTelemetry> operation)
        {
            if (_CloudEnviromentRequest)
            {
                telemetry.StopOperation(operation);
            }
        }

        public void LogExceptionWithOperationID(Exception ex, string subkey, string loginToken, string operationID)
        {
            if (_CloudEnviromentRequest)
            {
                // Set rather than added, so a second exception under the same operation ID is tracked too.
                operationExceptions[operationID] = true;
                ExceptionTelemetry ex_t = new ExceptionTelemetry();
                ex_t.Message = ex.Message;
                ex_t.Exception = ex;
                ex_t.Properties.Add("Subkey", subkey);
                ex_t.Properties.Add("loginToken", loginToken);
                ex_t.Properties.Add("OperationID", operationID);
                telemetry.TrackException(ex_t);
            }
        }

        public void LogException(Exception ex, string subkey, string loginToken)
        {
            if (_CloudEnviromentRequest)
            {
                ExceptionTelemetry ex_t = new ExceptionTelemetry();
                ex_t.Message = ex.Message;
                ex_t.Exception = ex;
                ex_t.Properties.Add("Subkey", subkey);
                ex_t.Properties.Add("loginToken", loginToken);
                telemetry.TrackException(ex_t);
            }
        }
        /// <summary>
        /// Flushing pushes buffered telemetry out before the process ends; nothing else is
        /// released.
        /// </summary>
        public void Dispose()
        {
            telemetry.Flush();
        }
    }
}
