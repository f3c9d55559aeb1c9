/*
 * Describes the telemetry logger: StartTelemetryOperation yields an operation holder of the type
 * StopOperation accepts, and exceptions can be logged on their own or tied to an operation's ID,
 * each with the subkey and login token.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace GarmeTor
{
    /// <summary>
    /// Sends usage and error telemetry to Application Insights.
    /// </summary>
    public interface ICloudApplicationInsightsLogger
    {
        Dictionary<string, bool> OperationExceptions { get; set; }
        bool CloudEnviromentRequest { get; set; }
        string InstrumentationKey { get; set; }
        IOperationHolder<RequestTelemetry> StartTelemetryOperation(string methodName, string subkey, string loginToken);
        void StopOperation(IOperationHolder<RequestTelemetry> operation);
        void LogExceptionWithOperationID(Exception ex, string subkey, string loginToken, string operationID);
        void LogException(Exception ex, string subkey, string loginToken);
    }
}
