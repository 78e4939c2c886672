/*
 * Reads label translations from an XML file and rewrites the Labels table one context at a time.
 * The connection string comes from the "database" value of a key under HKEY_LOCAL_MACHINE. For
 * each context element, one SQL batch deletes that context's rows and inserts one row per label as
 * a chain of selects joined by union all. That batch runs on a single shared connection and
 * command. Any SystemException ends the run, and its text is printed before a pause.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Win32;
using System.Threading;

namespace WeltaLin
{
    class Program
    {
        public const string RALVOVELRegKey = "SOFTWARE\\Microsoft\\MSCRMIntegration\\RALVOVEL";
        public const string cTransFilePath = "ralvovel_translations.xml";

        static void Main(string[] args)
        {
            Console.Write("Updating translations to the database..." + Environment.NewLine);
            try
            {
                // A missing key or value makes ToString throw a NullReferenceException, which the
                // catch below reports.
                string database =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RALVOVELRegKey, false).GetValue("database").ToString();
                
                XmlDocument contextDoc = new XmlDocument();
                contextDoc.Load(cTransFilePath);

                using (SqlConnection conn = new SqlConnection(database))
                {
                    conn.Open();
                    
					using(SqlCommand cmd = new SqlCommand("", conn))
					{
                    	// The "//context" path matches context elements at any depth in the
                    	// document.
                    	XmlNodeList contexts = contextDoc.SelectNodes("//context");
                    	foreach (XmlNode context in contexts)
                    	{
                        	string contextId = context.Attributes["name"].Value;
                        	XmlNodeList labels = context.SelectNodes("labels/label");

                        	StringBuilder sqlUpdate = new StringBuilder();
                        	// The delete is always built, so a context with no labels still has
                        	// its existing rows cleared.
                        	sqlUpdate.Append("delete from Labels where Context = '" + contextId.Replace("'", "''") + "' ");
                        	sqlUpdate.Append(Environment.NewLine);

                        	if (labels.Count > 0)
                        	{
                            	sqlUpdate.Append("insert into Labels (LanguageId,LanguageCode,Name,Display,Context) ");

                            	foreach (XmlNode label in labels)
                            	{
                                	sqlUpdate.Append(Environment.NewLine);
                                	sqlUpdate.Append("select ");
                                	// Parsing and reprinting the lcid lets only a number into the
                                	// SQL. A non-numeric value throws a FormatException, which
                                	// stops the run, but earlier contexts stay committed.
                                	sqlUpdate.Append(int.Parse(label.Attributes["lcid"].Value.Trim()).ToString());
                                	sqlUpdate.Append(", '");
                                	sqlUpdate.Append(label.Attributes["lang"].Value.Replace("'", "''"));
                                	sqlUpdate.Append("', '");
                                	// The Name column is taken from the name attribute of the
                                	// enclosing labels element, not from the context.
                                	sqlUpdate.Append(label.ParentNode.Attributes["name"].Value.Replace("'","''"));
                                	sqlUpdate.Append("', '");
                                	sqlUpdate.Append(label.Attributes["display"].Value.Replace("'", "''"));
                                	sqlUpdate.Append("', '");
                                	sqlUpdate.Append(contextId.Replace("'", "''"));
                                	sqlUpdate.Append("' ");
                                    sqlUpdate.Append(Environment.NewLine);
                                    // For two labels the text reads "insert ... select 1033, ...
                                    // union all select 1031, ... union all ", and the trailing
                                    // separator is cut below.
                                    sqlUpdate.Append(" union all ");
                            	}

                                // Remove the suffix union all from the end.
                                sqlUpdate.Length = sqlUpdate.Length - " union all ".Length;
                        	}

							// The same command object is reused for every context; only its text
							// and transaction change.
							cmd.CommandText = sqlUpdate.ToString();
							// Each context runs as its own batch and transaction, so a context whose
							// insert fails keeps its labels, and contexts already written stay changed.
							cmd.Transaction = conn.BeginTransaction();
							cmd.ExecuteNonQuery();
							cmd.Transaction.Commit();
                       
                       		Console.Write("Updated context: " + contextId + Environment.NewLine);
                        	System.Threading.Thread.Sleep(1000); // added to enable user to see updated contexts..
                    	} // foreach (XmlNode context ...
					} // using(SqlCommand cmd ...
                } // using (SqlConnection conn ....
                
                Console.Write("Finished updating translations to database" + Environment.NewLine);
                System.Threading.Thread.Sleep(2000);
            }
            catch (SystemException ex)
            {
                Console.Write(ex.ToString() + Environment.NewLine);
                // The error text stays on screen for twenty seconds before the process exits.
                System.Threading.Thread.Sleep(20*1000);
            }

        }
    }
}
