using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Data;
using System.Configuration;
using System.Reflection;
using System.IO;

namespace QuickGuide
{
	public class QuickGuideWorker
	{
		#region Variables
		// Store the path of the exe
		private static readonly string AppPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		/// <summary>
		/// {APPDIR} in the setting becomes the exe's folder. The result is joined directly to
		/// "guide.xml", so it must end with a path separator.
		/// </summary>
		private static readonly string OutputPath = ConfigurationManager.AppSettings.Get("EPGOutputPath").Replace("{APPDIR}", AppPath);
		#endregion

		/// <summary>
		/// Returns false when an input file is missing or the data breaks a schema constraint. Any
		/// other exception goes back to the caller.
		/// </summary>
		public bool CreateXmlFile(string dataFile)
		{
			// Create the dataset
			var ds = new DataSet();

			// The dataset is declared outside the try so the constraint handler can still list its
			// failing rows.
			try
			{
				// Load in the Channel XML from the other EPG database
				var channelData = new DataSet();
				channelData.ReadXml(ConfigurationManager.AppSettings.Get("ChannelInfo"),XmlReadMode.Auto);

				// Load the .NET XMLTV schema
				ds.ReadXmlSchema(ConfigurationManager.AppSettings.Get("XMLTVSchema"));

				// Load the data into the dataset
				ds.ReadXml(dataFile, XmlReadMode.IgnoreSchema);

				// Pass the data to the XmlWriter
				// This will cleanly save out the xmltv file
				var xml_writer_parts_path = ConfigurationManager.AppSettings.Get("EPGXMLWriterPartsPath");
				var writer = new EpgXmlWriter(xml_writer_parts_path);

				// Now save out the xmltv file
				var epg_output_file = String.Format("{0}guide.xml", OutputPath);

				return writer.Create(ds, channelData, epg_output_file);
			}
			catch (FileNotFoundException ex)
			{
				Console.WriteLine("");
				Console.WriteLine(ex.Message);
				return false;
			}
			catch (ConstraintException ex)
			{
				// Prints the rows that failed before the exception message.
				PrintDataSetErrors(ds);

				Console.WriteLine("");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);

				return false;
			}
			catch
			{
				// A bare rethrow keeps the original stack trace for Run to print.
				throw;
			}
		}

		private void PrintDataSetErrors(DataSet myDataSet)
		{
			// For each table in the DataSet.

			foreach (DataTable aTable in myDataSet.Tables)
			{

				// Check for and print errors in the current DataTable.
				DataRow[] aryRowsInError = aTable.GetErrors();

				foreach (DataRow r in aryRowsInError)
				{
					Console.WriteLine("");
					Console.Write("Table: {0}\n", aTable.TableName);
					Console.Write("Row Error: {0}\n", r.RowError);

					DataColumn[] aryBadColumns = r.GetColumnsInError();
					foreach (DataColumn c in aryBadColumns)
					{
						Console.Write("Column: {0}\n", c.ColumnName);
						Console.Write("Error: {0}\n", r.GetColumnError(c));
					}
				}
			}
		}
	}

	public class Starter
	{
		QuickGuideWorker worker = new QuickGuideWorker();

		[STAThread]
		static int Main()
		{
			var starter = new Starter();
			return starter.Run();
		}

		private int Run()
		{
			var dataFile = ConfigurationManager.AppSettings.Get("XMLTVFile");

			bool worked = false;

			try
			{
				worked = worker.CreateXmlFile(dataFile);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: "+ex.Message);
				Console.WriteLine("Stack Trace: " + ex.StackTrace);
			}
			// Exit code 1 covers both a false result and an exception.
			if (worked) return 0; else return 1;
		}
	}

	public class ChannelScheduleMapping
	{
		public int Count = 0;
		public DateTime startDate = DateTime.MinValue;
		public int ServiceChannelOffset = 0;
		public int VirtualChannelNumber = 0;
		public int Preset = 0;
		public string Channel_ID = "";
		public StringBuilder sb = new StringBuilder();
	}
}
