/*
 * Loads each employee's sales total for one year from the Northwind tables and can draw those
 * totals as a bar chart, which is returned as JPEG bytes inside an XML string. GetSalesReport runs
 * the query and returns the table. GetSalesReportBarChart runs the same query, paints one gradient
 * bar per row on a 500x400 bitmap, and then encodes the image. The year must be stored in m_Year
 * before encoding, because the XML comment reads it from that field.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;

namespace FendeBex.CS
{
    public class SalesDataProvider
    {

        private const string m_connectionString = "DATABASE=northwind;SERVER=localhost;UID=sa;";
        /// <summary>
        /// Each public call overwrites this field, and SaveBitmapAsEncodedXml later reads it for
        /// the report comment.
        /// </summary>
        private int m_Year = 0;

        public SalesDataProvider()
        {
        }

        public DataTable GetSalesReport(int theYear)
        {
            m_Year = theYear;
            return ExecuteQuery(theYear);
        }

        public string GetSalesReportBarChart(int theYear)
        {
            m_Year = theYear;
            DataTable dt = GetSalesReport(theYear);
            return CreateBarChart(dt);
        }

        private DataTable ExecuteQuery(int theYear)
        {
            SqlConnection cn = new SqlConnection(m_connectionString);

            StringBuilder sbCmd = new StringBuilder("");
            sbCmd.Append("SELECT e.lastname AS Employee, SUM(price) AS Sales FROM ");
            sbCmd.Append("(SELECT o.employeeid, od.orderid, SUM(od.quantity*od.unitprice) AS price ");
            sbCmd.Append("    FROM Orders o, [Order Details] od");
            // The year is passed as a parameter. The inner query sums quantity*unitprice per
            // order, and the outer query adds those order totals up per employee, so employees
            // with no orders in that year get no row.
            sbCmd.Append("    WHERE Year(o.orderdate)=@TheYear AND od.orderid=o.orderid ");
            sbCmd.Append("\tGROUP BY o.employeeid, od.orderid ) AS t1 ");
            sbCmd.Append("INNER JOIN Employees e ON t1.employeeid=e.employeeid ");
            sbCmd.Append("GROUP BY t1.employeeid, e.lastname");

            SqlCommand cmd = new SqlCommand(sbCmd.ToString(), cn);

            // Create parameters
            SqlParameter p0 = new SqlParameter();
            p0.ParameterName = "@TheYear";
            p0.SqlDbType = SqlDbType.Int;
            p0.Direction = ParameterDirection.Input;
            p0.Value = theYear;
            cmd.Parameters.Add(p0);

            // Create the DataAdapter
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;

            // Execute query and fill the DataTable
            DataTable dt = new DataTable("NorthwindSales");
            // Fill opens the closed connection itself and closes it again afterwards.
            da.Fill(dt);

            return dt;
        }

        private string CreateBarChart(DataTable dt)
        {
            Bitmap b = new Bitmap(500, 400);
            Graphics g = Graphics.FromImage(b);

            g.Clear(Color.Ivory);
            string colX = dt.Columns[0].ColumnName;
            string colY = dt.Columns[1].ColumnName;
            Font font = new Font("Tahoma", 8);
            SolidBrush brush = new SolidBrush(Color.Black);

            // yMax is the largest Sales value. When the table has no rows it is 0, but the loop
            // then never runs, so nothing divides by it.
            float yMax = Convert.ToSingle(dt.Rows.Count > 0 ? dt.Compute("Max(" + colY + ")", "") : 0);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                int width = b.Width;
                int height = b.Height - 60;
                int offset = 20;
                int textGap = 15;

                // The width is shared evenly and capped at 100 pixels: 7 rows give 500/7=71, while
                // 3 rows give 166, capped to 100. Each bar is drawn 10 pixels narrower than its
                // column, leaving a gap.
                int columnWidth = Math.Min(width / dt.Rows.Count, 100);

                // Bars are scaled so the largest reaches the 340-pixel drawing height. For
                // example, sales of 5000 against a maximum of 20000 give 85 pixels; with yBase 360
                // the bar starts at y 275, its value label at 260 and the name label at 375.
                float barHeight = ((Convert.ToSingle(dt.Rows[i][colY]) / yMax) * height);
                int yBase = offset + height;
                int barHeightInt = (int)barHeight;
                int y1 = yBase - barHeightInt;
                int y2 = yBase - barHeightInt - textGap;
                int x1 = i * columnWidth;

                g.DrawString(dt.Rows[i][colY].ToString(),
                    font, brush, x1, y2);

                Rectangle rect = new Rectangle(x1, y1,
                    columnWidth - 10, barHeightInt);

                System.Drawing.Drawing2D.LinearGradientBrush gb =
                    new System.Drawing.Drawing2D.LinearGradientBrush(rect, Color.SpringGreen,
                        Color.Yellow,
                        System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
                g.FillRectangle(gb, rect);
                gb.Dispose();

                g.DrawString(dt.Rows[i][colX].ToString(),
                    font, brush, x1, yBase + textGap);
            }

            // Return the XML string that represents the report
            string reportString = this.SaveBitmapAsEncodedXml(b);

            // Cleanup the objects
            brush.Dispose();
            font.Dispose();
            b.Dispose();
            g.Dispose();

            return reportString;
        }

        private string SaveBitmapAsEncodedXml(Bitmap bmp)
        {
            // Save the Bitmap to the memory Stream
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);

            // Get the Bitmap size
            int length = Convert.ToInt32(ms.Length);

            // Retrieve the Bitmap data and store it in the buffer
            Byte[] buffer = ms.GetBuffer();

            // Close the stream
            ms.Close();

            // Write the XML document
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            xmlWriter.Formatting = Formatting.Indented;

            xmlWriter.WriteStartDocument();
            xmlWriter.WriteComment("Sales report for " + m_Year.ToString());
            xmlWriter.WriteStartElement("jpeg");
            // Size holds the JPEG byte count; BinHex writes two hex characters per byte.
            xmlWriter.WriteAttributeString("Size", length.ToString());
            xmlWriter.WriteBinHex(buffer, 0, length);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();

            string xmlString = stringWriter.ToString();

            // Close stream objects
            xmlWriter.Close();
            stringWriter.Close();

            return xmlString;
        }

    }
}
