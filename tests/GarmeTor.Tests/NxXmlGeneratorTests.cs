/*
 * Checks that an NxXmlGenerator holding template, patient and form IDs, data-group values and a
 * file path survives being written to a file and read back. It also checks that parsing its XML
 * string reproduces the same string.
 */
using System.IO;
using GarmeTor;
using Xunit;

namespace GarmeTor.Tests
{
    public class NxXmlGeneratorTests
    {
        [Fact]
        public void BuildWriteReadAndParseRoundTrip()
        {
            var generator = new NxXmlGenerator(12, 34);
            generator.SetOMRFormID(5);
            generator.AddValue(101);
            generator.AddValue(102);
            generator.AddFilePath(@"C:\scans\a.tif");

            string path = Path.GetTempFileName();
            try
            {
                generator.WriteToFile(path);
                var read = new NxXmlGenerator();
                read.ReadFromFile(path);

                Assert.Equal(12, read.GetTemplateID());
                Assert.Equal(34, read.GetPatientID());
                Assert.Equal(5, read.GetOMRFormID());
                Assert.Equal(new[] { 101, 102 }, read.GetDataGroupIDs());
                // The path comes back lower-cased, so stored file paths are lower-cased somewhere
                // between AddFilePath and GetFiles.
                Assert.Equal(new[] { @"c:\scans\a.tif" }, read.GetFiles());
                Assert.Equal(generator.GetXMLString(), new NxXmlGenerator(read.GetXMLString()).GetXMLString());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
