/*
 * Holds a patient's name, identifiers and optional birth date, and builds an NxPatient from the
 * current row of a DataReader. The constructor copies the integer ID into the base text ID, so
 * both views of the patient agree.
 */
using System;
using GarmeTor.Data;

namespace GarmeTor.DCS
{
    public class Patient
    {
        public string ID { get; set; }
        public string ChartNumber { get; set; }
        public string First { get; set; }
        public string Middle { get; set; }
        public string Last { get; set; }
        public DateTime? BirthDate { get; set; }

        public override string ToString()
        {
            // String.Format prints null names as empty text, and the DOB field is blank when there
            // is no birth date.
            return String.Format("{0} {1} {2}; ID: {3}, ChartNum: {4}, DOB: {5}",
                First,
                Middle,
                Last,
                ID,
                ChartNumber,
                BirthDate.HasValue ? BirthDate.Value.ToShortDateString() : "");
        }
    }

    public class NxPatient : Patient
    {
        /// <summary>
        /// These hide the base ID and ChartNumber; the constructor also sets the base ID, so code
        /// holding a Patient reference sees the same ID as text.
        /// </summary>
        public int ID { get; set; }
        public int UserDefinedID { get; set; }

        private string ChartNumber { get; set; }

        /// <summary>
        /// Reads columns by name from the reader's current row. No chart number is read, so the
        /// base ChartNumber stays unset.
        /// </summary>
        public NxPatient(DataReader reader)
        {
            ID = reader.Get<int>("ID");
            base.ID = ID.ToString();
            UserDefinedID = reader.Get<int>("UserDefinedID");
            First = reader.Get<string>("First");
            Middle = reader.Get<string>("Middle");
            Last = reader.Get<string>("Last");
            // A null BirthDate column leaves BirthDate null rather than reading a default date.
            if(!reader.IsDBNull("BirthDate"))
                BirthDate = reader.Get<DateTime>("BirthDate");
        }
    }
}
