/*
 * Prints each employee's sales for the year named by the first argument, one tab-separated line
 * per row from SalesDataProvider. It then loads the bar chart string as XML, hex-decodes the text
 * of its root element and writes those bytes to sales<year>.jpg in the working directory.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml;

namespace FendeBex.CS
{
    public class Program
    {
        // Prints the sales report of the year given and saves its bar chart as a JPEG
        public static void Main(string[] args)
        {
            // The first argument must be an integer year, or int.Parse throws before anything is
            // printed.
            int year = int.Parse(args[0]);
            SalesDataProvider provider = new SalesDataProvider();
            foreach (DataRow row in provider.GetSalesReport(year).Rows)
            {
                Console.WriteLine(row["Employee"] + "\t" + row["Sales"]);
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(provider.GetSalesReportBarChart(year));
            string file = "sales" + year + ".jpg";
            File.WriteAllBytes(file, SoapHexBinary.Parse(doc.DocumentElement.InnerText).Value);
            Console.WriteLine("Bar chart written to " + file);
        }
    }
}
