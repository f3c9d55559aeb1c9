/*
 * Collects name/value fields describing an exception and the machine it occurred on, and renders
 * them as "name: value" lines or as a URL-encoded query string. CommonErrorInfo gathers
 * environment, license, install path and office data in Load, with each group in its own try so
 * that a failing source drops only its own fields. Error holds the per-exception fields and
 * appends the shared CommonErrorInfo after them in both renderings. CommonErrorInfo adds nothing
 * until Load has been called.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Text;
using System.Security.Principal;
using GarmeTor.Data;
using System.Data.SqlClient;

namespace GarmeTor
{
    class ErrorField
    {
        string name = "";
        string value = "";
       
        public ErrorField(string fieldName, string fieldValue)
        {
            name = fieldName;
            value = fieldValue;
        }

        public string ToQueryString()
        {
            // EscapeDataString encodes '&', '=' and spaces, so a value cannot break the pair
            // structure; for example, "a b&c" becomes "a%20b%26c".
            return String.Format("{0}={1}", Uri.EscapeDataString(name), Uri.EscapeDataString(value));
        }

        public override string ToString()
        {
            return String.Format("{0}: {1}", name, value);
        }
    }

    class ErrorFieldList : List<ErrorField>
    {
        public void Add(string field, string value)
        {
            ErrorField ef = new ErrorField(field, value);
            this.Add(ef);
        }

        public override string ToString() {
            string output = "";
            foreach (ErrorField ef in this) {
                output += ef.ToString() + "\r\n";
            }
            return output;
        }

        public string ToQueryString() {
            StringBuilder output = new StringBuilder();
            foreach (ErrorField ef in this) {
                // An ampersand goes only between pairs, so an empty list renders as an empty
                // string.
                if (output.Length > 0) {
                    output.Append('&');
                }
                output.Append(ef.ToQueryString());
            }
            return output.ToString();
        }
    }

    class CommonErrorInfo
    {
        string subkey = "";
        ErrorFieldList errorFields = new ErrorFieldList();
        
        public CommonErrorInfo(string _subkey) {
            subkey = _subkey;
        }
        public override string ToString() {
            return errorFields.ToString();
        }

        public string ToQueryString() {
            return errorFields.ToQueryString();
        }

        public void Load() {            
            // Fields already added in a group stay even if a later call in the same group throws.
            try {
                using (LicenseClient lic = new LicenseClient(subkey)) {
                    errorFields.Add("LicenseKey", lic.GetLicenseKey().ToString());
                }
            } catch { }

            try {
                errorFields.Add("ComputerName", System.Environment.MachineName);
                errorFields.Add("OperatingSystem", Environment.OSVersion.ToString());
                errorFields.Add("Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                errorFields.Add("WindowsUser", WindowsIdentity.GetCurrent().Name);
            } catch { }

            try {
                errorFields.Add("LocalPath", DockInfo.GetInstallPath(subkey));
                errorFields.Add("DockPath", DockInfo.GetSharedPath(subkey));
            } catch { }

            try {
                string strLocName = "", strLocPhone = "";
                using (Connection conn = new Connection(Connection.MakeConnectionString(subkey))) {
                    conn.Open();
                    using (DataReader rs = conn.CreateRecordset(
                        "SELECT Name, Phone \r\n" +
                        "FROM LocationsT \r\n" +
                        "WHERE Managed = 1 AND Active = 1 \r\n")) {
                        // Names and phones of managed, active locations are joined with ", ", and
                        // empty values are skipped. For example, "North" and "South" give "North,
                        // South" once TrimEnd removes the trailing separator.
                        while (rs.Read()) {
                            string loc = rs.Get<string>("Name", "");
                            string phone = rs.Get<string>("Phone", "");
                            if (!String.IsNullOrEmpty(loc)) {
                                strLocName += loc + ", ";
                            }
                            if (!String.IsNullOrEmpty(phone)) {
                                strLocPhone += phone + ", ";
                            }
                        }
                        strLocName = strLocName.TrimEnd(new char[] { ',', ' ' });
                        strLocPhone = strLocPhone.TrimEnd(new char[] { ',', ' ' });
                    }
                }                
                // Added only after the whole query succeeds, so a database failure omits both
                // office fields.
                errorFields.Add("OfficeName", strLocName);
                errorFields.Add("OfficePhone", strLocPhone);
            } catch { }
        }
    }

    class Error
    {
        CommonErrorInfo commonErrorInfo;
        ErrorFieldList errorFields = new ErrorFieldList();
        
        public Error(CommonErrorInfo _commonErrorInfo, Exception exception, string errorSource) {
            commonErrorInfo = _commonErrorInfo;
            errorFields.Add("ContactName", errorSource);
            // TargetSite can be null, for example for an exception that was never thrown, and then
            // an empty name is stored.
            errorFields.Add("ErrorSource", exception.TargetSite != null ? exception.TargetSite.Name : "");
            errorFields.Add("ErrorClass", exception.GetType().Name);
            errorFields.Add("ErrorText", exception.ToString());
        }

        public override string ToString() {
            string output = errorFields.ToString();
            if (commonErrorInfo != null) {
                output += commonErrorInfo.ToString();
            }
            return output;
        }

        public string ToQueryString() {
            StringBuilder output = new StringBuilder(errorFields.ToQueryString());
            if (commonErrorInfo != null) {
                string common = commonErrorInfo.ToQueryString();
                // The ampersand is added only when both parts are non-empty, so neither side
                // leaves a stray separator.
                if (output.Length > 0 && !String.IsNullOrEmpty(common)) {
                    output.Append('&');
                }
                output.Append(common);
            }            
            return output.ToString();
        }
    }
}
