using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml;
using Xunit;

namespace FendeBex.CS
{
    // Runs against the SQL Server stand-in serving stubs/northwind.sql
    public class SalesDataProviderTests
    {
        private SalesDataProvider m_Provider = new SalesDataProvider();

        [Fact]
        public void ReportSumsEachEmployeesOrdersOfThatYearOnly()
        {
            DataTable dt = m_Provider.GetSalesReport(1996);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(337.0, Convert.ToDouble(dt.Select("Employee = 'Davolio'")[0]["Sales"]));
            Assert.Equal(420.0, Convert.ToDouble(dt.Select("Employee = 'Fuller'")[0]["Sales"]));
        }

        [Fact]
        public void ReportOfAYearWithoutOrdersIsEmpty()
        {
            Assert.Equal(0, m_Provider.GetSalesReport(1995).Rows.Count);
        }

        /// <summary>
        /// 1995 also has a chart case because the empty-report test shows it has no orders, so the
        /// chart must still be produced for an empty report.
        /// </summary>
        [Theory]
        [InlineData(1997)]
        [InlineData(1995)]
        public void BarChartIsTheYearsJpegInBinHex(int year)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m_Provider.GetSalesReportBarChart(year));
            Assert.Equal("Sales report for " + year, doc.SelectSingleNode("/comment()").Value);
            byte[] jpeg = SoapHexBinary.Parse(doc.DocumentElement.InnerText).Value;
            // Size is compared as a string to the decoded byte count, so it must be written as a
            // plain decimal number.
            Assert.Equal(doc.DocumentElement.GetAttribute("Size"), jpeg.Length.ToString());
            Image image = Image.FromStream(new MemoryStream(jpeg));
            Assert.Equal(new Size(500, 400), image.Size);
        }
    }
}
