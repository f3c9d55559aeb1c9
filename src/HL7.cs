namespace GarmeTor.NexLauncher
{
    /// <summary>
    /// The HL7 message type of an export request.
    /// </summary>
    public enum HL7MessageType
    {
        NexFormAdHoc
    }

    /// <summary>
    /// What an HL7 export request asks the server to export.
    /// </summary>
    public enum HL7ExportCode
    {
        ExportPatient
    }
}
