namespace GarmeTor
{
    /// <summary>
    /// A custom field; its value is the field's ID in CustomFieldDataT.FieldID.
    /// </summary>
    public enum CustomField
    {
    }
}
