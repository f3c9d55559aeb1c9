/*
 * Expands a template into one line of text from the reader's current row. Bracketed field names
 * are replaced by column values, and everything else is copied through. A '[' inside a field opens
 * an optional literal, written before that field's value only when either that value or the
 * preceding field's value is non-empty, so separators disappear next to empty fields. A field with
 * an empty name carries its literal forward to the next plain character or the end. The result is
 * trimmed.
 */
using System;

namespace GarmeTor
{
	public class FormattedTextField
	{
		private string formatText = "";
		public FormattedTextField(string _formatText)
		{
			formatText = _formatText;
		}

		public string ParseFields(GarmeTor.Data.DataReader reader)
		{
			string strTemp = "";
			string fieldName = "";

			bool bFieldActive = false;
			bool bLiteralActive = false;

			int i = 0;
			// Value of the most recent field, reset by any plain character, so a literal only
			// joins fields that sit directly next to each other.
			string lastFieldValue = "";
			string literalDefinition = "";
			while (i < formatText.Length)
			{
				if (formatText[i] == '[')
				{
					// A second '[' while a field is open starts a literal. A third '[' would
					// discard the literal collected so far and start it again.
					if (bFieldActive)
					{
						literalDefinition = "";
						bLiteralActive = true;
					}
					else
					{
						fieldName = "";
						bFieldActive = true;
					}
				}
				else if (formatText[i] == ']')
				{
					// The first ']' closes an open literal and the next closes the field. A ']'
					// outside any field is dropped.
					if (bLiteralActive)
						bLiteralActive = false;
					else if (bFieldActive) 
					{
						// An empty name, as in "[[, ]]", skips insertion and keeps
						// literalDefinition, so the literal is emitted later after the previous
						// field if that field was non-empty.
						if (fieldName.Length > 0)
						{
							string dataToInsert = "";
							// Unknown names fall through every branch and insert nothing. Some
							// names map to differently named columns, for example Notes reads
							// AptNotes.
							if (fieldName == "Last")
								dataToInsert = reader.Get<string>("Last", "");
							else if (fieldName == "First")
								dataToInsert = reader.Get<string>("First", "");
							else if (fieldName == "Middle")
								dataToInsert = reader.Get<string>("Middle", "");
							else if (fieldName == "LastInitial")
							{
								string last = reader.Get<string>("Last", "");
								if (last.Length >= 1)
									dataToInsert = last.Substring(0, 1);
							}
							else if (fieldName == "FirstInitial")
							{
								string first = reader.Get<string>("First", "");
								if (first.Length >= 1)
									dataToInsert = first.Substring(0, 1);
							}
							else if (fieldName == "MiddleInitial")
							{
								string middle = reader.Get<string>("Middle", "");
								if (middle.Length >= 1)
									dataToInsert = middle.Substring(0, 1);
							}
							else if (fieldName == "HomePhone")
								dataToInsert = reader.Get<string>("HomePhone", "");
							else if (fieldName == "WorkPhone")
								dataToInsert = reader.Get<string>("WorkPhone", "");
							else if (fieldName == "CellPhone")
								dataToInsert = reader.Get<string>("CellPhone", "");
							else if (fieldName == "Email")
								dataToInsert = reader.Get<string>("Email", "");
							else if (fieldName == "Notes")
								dataToInsert = reader.Get<string>("AptNotes", "");
							else if (fieldName == "MoveUp")
							{
								if (reader.Get<bool>("MoveUp"))
									dataToInsert = "(m)";
							}
							else if (fieldName == "Confirmed")
							{
								// 1 gives "(c)", 2 gives "(l)", and any other value inserts
								// nothing.
								switch (reader.Get<int>("Confirmed"))
								{
								case 1: dataToInsert = "(c)"; break;
								case 2: dataToInsert = "(l)"; break;
								}
							}
							else if (fieldName == "Type")
								dataToInsert = reader.Get<string>("AptTypeName", "");
							else if (fieldName == "Purposes")
								dataToInsert = reader.Get<string>("AptPurpName", "");			
							else if (fieldName == "Resources")
								dataToInsert = reader.Get<string>("AptResName", "");	
							else if (fieldName == "Location")
								dataToInsert = reader.Get<string>("LocationName", "");	
							else if (fieldName == "Address1")
								dataToInsert = reader.Get<string>("LocationAddress1", "");	
							else if (fieldName == "Address2")
								dataToInsert = reader.Get<string>("LocationAddress2", "");	
							else if (fieldName == "City")
								dataToInsert = reader.Get<string>("LocationCity", "");	
							else if (fieldName == "State")
								dataToInsert = reader.Get<string>("LocationState", "");	
							else if (fieldName == "Zip")
								dataToInsert = reader.Get<string>("LocationZip", "");	
							else if (fieldName == "Website")
								dataToInsert = reader.Get<string>("LocationWebsite", "");	
							else if (fieldName == "Phone")
								dataToInsert = reader.Get<string>("LocationPhone", "");	
							else if (fieldName == "Phone2")
								dataToInsert = reader.Get<string>("LocationPhone2", "");	
							else if (fieldName == "TollFreePhone")
								dataToInsert = reader.Get<string>("LocationTollFreePhone", "");	
							else if (fieldName == "OnLineAddress")
								dataToInsert = reader.Get<string>("LocationOnLineAddress", "");	
							else if (fieldName == "BirthDate")
							{
								if (!reader.IsDBNull("BirthDate"))
									dataToInsert = reader.Get<DateTime>("BirthDate").ToShortDateString();
							}							
							else if (fieldName == "Diag1Code")
								dataToInsert = reader.Get<string>("Diag1Code", "");	
							else if (fieldName == "Diag2Code")
								dataToInsert = reader.Get<string>("Diag2Code", "");	
							else if (fieldName == "Diag3Code")
								dataToInsert = reader.Get<string>("Diag3Code", "");	
							else if (fieldName == "Diag4Code")
								dataToInsert = reader.Get<string>("Diag4Code", "");
							else if (fieldName == "Diag1Name")
								dataToInsert = reader.Get<string>("Diag1Name", "");	
							else if (fieldName == "Diag2Name")
								dataToInsert = reader.Get<string>("Diag2Name", "");	
							else if (fieldName == "Diag3Name")
								dataToInsert = reader.Get<string>("Diag3Name", "");	
							else if (fieldName == "Diag4Name")
								dataToInsert = reader.Get<string>("Diag4Name", "");	
							else if (fieldName == "Date")
							{
								if (!reader.IsDBNull("Date"))
									dataToInsert = reader.Get<DateTime>("Date").Date.ToShortDateString();
							}	
							else if (fieldName == "ArrivalTime")
							{
								if (!reader.IsDBNull("ArrivalTime"))
									dataToInsert = reader.Get<DateTime>("ArrivalTime").ToShortTimeString();
							}	
							else if (fieldName == "StartTime")
							{
								if (!reader.IsDBNull("StartTime"))
									dataToInsert = reader.Get<DateTime>("StartTime").ToShortTimeString();
							}	
							else if (fieldName == "EndTime")
							{
								if (!reader.IsDBNull("EndTime"))
									dataToInsert = reader.Get<DateTime>("EndTime").ToShortTimeString();
							}	
							else if (fieldName == "Duration")
							{
								// Both ends are needed; for example, 9:00 to 9:45 gives
								// TotalMinutes 45 and "45 min", and a fractional span keeps its
								// decimals.
								if (!reader.IsDBNull("StartTime") && !reader.IsDBNull("EndTime"))
								{
									DateTime dtStart = reader.Get<DateTime>("StartTime");
									dataToInsert = 
										(reader.Get<DateTime>("EndTime") - dtStart).
										TotalMinutes.ToString() + " min";
								}
							}	

							// The literal goes before this field's value; for example,
							// "[Last][First[, ]]" with Doe and Jo gives "Doe, Jo", and with First
							// empty gives "Doe," after trimming.
							TryInsertOptionalLiteral(lastFieldValue, dataToInsert, literalDefinition, ref strTemp);
							literalDefinition = "";

							strTemp += dataToInsert;
							lastFieldValue = dataToInsert;
						}
						bFieldActive = false;
					}
				}
				else if (bLiteralActive)
				{
					literalDefinition += formatText[i].ToString();
				}
				else if (bFieldActive)
				{
					fieldName += formatText[i].ToString();
				}
				else
				{
					// Emits a literal left over from an empty-named field before the plain
					// character is copied.
					TryInsertOptionalLiteral(lastFieldValue, "", literalDefinition, ref strTemp);
					literalDefinition = "";
					lastFieldValue = "";
					
					strTemp += formatText[i].ToString();
				}
				i++;
			}

			// Same check for a literal left pending at the end of the template.
			TryInsertOptionalLiteral(lastFieldValue, "", literalDefinition, ref strTemp);

			// Removes whitespace left by literals or text around empty fields at either end.
			strTemp = strTemp.Trim();
			return strTemp;
		}

		/// <summary>
		/// Appends the literal only when at least one neighbouring field value is non-empty; an
		/// empty literal adds nothing.
		/// </summary>
		protected void TryInsertOptionalLiteral(string prevFieldValue, string fieldValue, string literal, ref string text)
		{
			if (prevFieldValue.Length > 0 || fieldValue.Length > 0)
			{
				if (literal.Length > 0)
					text += literal;
			}
		}
	}
}
