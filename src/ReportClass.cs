/*
 * Prints a LocalReport without showing it: the report is rendered to EMF page images in memory,
 * and each image is drawn onto a printed page. Print and PrintLable each call one of the Export
 * methods first, which fills the static m_streams list through the CreateStream callback. They
 * then reset m_currentPageIndex and run a PrintDocument whose PrintPage handler walks that list.
 * The stream list and page index are static, so they hold the state of whichever print started
 * last, and each export replaces the list. Each paper size given to the printer equals the page
 * size given to the renderer: 24.1 x 14.0 cm for most reports, 29.7 x 21 cm for type 7 and 7.8 x
 * 6.1 cm for labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Reporting.WinForms;
using System.Drawing.Printing;
using PelvaRia.Entity;


namespace PelvaRia
{
    public class ReportClass
    {
        /// <summary>
        /// Index of the next page to draw; reset to 0 before each print and advanced by PrintPage.
        /// </summary>
        private static int m_currentPageIndex;
        /// <summary>
        /// Rendered pages in order, one stream per page, replaced on each export.
        /// </summary>
        private static IList<Stream> m_streams;

        public static void Print(LocalReport report, int invoiceType)
        {
            if (invoiceType == 7)
            {
                ExportPurchase(report);
            }
            else {

                Export(report);
            }
            m_currentPageIndex = 0;
            // If nothing was rendered, there is nothing to print, so no PrintDocument is created.
            if (m_streams == null || m_streams.Count == 0)
                return;

            // No printer name is set, so the system default printer is used.
            PrintDocument printDoc = new PrintDocument();
            if (!printDoc.PrinterSettings.IsValid)
            {
                // A missing printer is reported in a message box and the method returns normally,
                // so callers see no exception.
                System.Windows.Forms.MessageBox.Show("Can't find printer!");
                return;
            }
            else
            {
                if (invoiceType == 7)
                {
                    printDoc.PrinterSettings.PaperSizes.Add(new PaperSize("Custome Size 1", GetHundredthsOfInchFromMM(297, 1), GetHundredthsOfInchFromMM(210, 2)));
                    printDoc.DefaultPageSettings.Landscape = true;
                }
                else
                {
                    printDoc.PrinterSettings.PaperSizes.Add(new PaperSize("Custome Size 1", GetHundredthsOfInchFromMM(241, 1), GetHundredthsOfInchFromMM(140, 2)));
                    printDoc.DefaultPageSettings.Landscape = false;
                }
                // The paper size just added is the last entry, so this line selects it.
                printDoc.DefaultPageSettings.PaperSize = printDoc.PrinterSettings.PaperSizes[printDoc.PrinterSettings.PaperSizes.Count - 1];
                 
                printDoc.PrintPage += new PrintPageEventHandler(PrintPage);
                 
                printDoc.Print();
            } 
        }

        public static void PrintLable(LocalReport report)
        {
            ReportParameterEntity entity = new ReportParameterEntity();

            ExportLabel(report);
            m_currentPageIndex = 0;
            if (m_streams == null || m_streams.Count == 0)
                return;

            PrintDocument printDoc = new PrintDocument();
            // Labels go to the printer named by LabelPrinter instead of the default printer.
            printDoc.PrinterSettings.PrinterName =  entity.LabelPrinter;
            if (!printDoc.PrinterSettings.IsValid)
            {
                System.Windows.Forms.MessageBox.Show("Can't find printer");
                return;
            }
            else
            {
                printDoc.PrinterSettings.PaperSizes.Add(new PaperSize("Custome Size 1", GetHundredthsOfInchFromMM(78, 1), GetHundredthsOfInchFromMM(61, 2)));
                printDoc.DefaultPageSettings.PaperSize = printDoc.PrinterSettings.PaperSizes[printDoc.PrinterSettings.PaperSizes.Count - 1];
                printDoc.DefaultPageSettings.Landscape = false;
                printDoc.PrintPage += new PrintPageEventHandler(PrintPage);
                printDoc.Print();
            }
        }

        private static Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            // Render calls this once per page; the name, extension, encoding and MIME arguments
            // are ignored, and each page stays in memory.
            Stream stream = new MemoryStream();
            m_streams.Add(stream);
            return stream;
        }

        private static void ExportPurchase(LocalReport report)
        {
            string deviceInfo = "<DeviceInfo>" +
                        "  <OutputFormat>EMF</OutputFormat>" +
                        "  <PageWidth>297mm</PageWidth>" +
                        "  <PageHeight>210mm</PageHeight>" +
                        "  <MarginTop>0.1cm</MarginTop>" +
                        "  <MarginLeft>0.5cm</MarginLeft>" +
                        "  <MarginRight>0.1cm</MarginRight>" +
                        "  <MarginBottom>1cm</MarginBottom>" +
                        "</DeviceInfo>";

            m_streams = new List<Stream>();
            Warning[] warnings;
            report.Render("Image", deviceInfo, CreateStream, out warnings);
           
            // Rewinds each stream so the Metafile in PrintPage reads it from the start.
            foreach (Stream stream in m_streams)
                stream.Position = 0;
        }

        private static void Export(LocalReport report)
        {
            string deviceInfo = "<DeviceInfo>" +
                      "  <OutputFormat>EMF</OutputFormat>" +
                      "  <PageWidth>24.1cm</PageWidth>" +
                      "  <PageHeight>14.0cm</PageHeight>" +
                      "  <MarginTop>0.5cm</MarginTop>" +
                      "  <MarginLeft>0.5cm</MarginLeft>" +
                      "  <MarginRight>0.1cm</MarginRight>" +
                      "  <MarginBottom>0.5cm</MarginBottom>" +
                      "</DeviceInfo>";

            m_streams = new List<Stream>();
            Warning[] warnings;
            report.Render("Image", deviceInfo, CreateStream, out warnings);

            foreach (Stream stream in m_streams)
                stream.Position = 0;
        }

        private static void ExportLabel(LocalReport report)
        {
            string deviceInfo = "<DeviceInfo>" +
                      "  <OutputFormat>EMF</OutputFormat>" +
                      "  <PageWidth>7.8cm</PageWidth>" +
                      "  <PageHeight>6.1cm</PageHeight>" +
                      "  <MarginTop>0cm</MarginTop>" +
                      "  <MarginLeft>0cm</MarginLeft>" +
                      "  <MarginRight>0cm</MarginRight>" +
                      "  <MarginBottom>0cm</MarginBottom>" +
                      "</DeviceInfo>";

            m_streams = new List<Stream>();
            Warning[] warnings;
            report.Render("Image", deviceInfo, CreateStream, out warnings); 
            foreach (Stream stream in m_streams)
                stream.Position = 0;
        }

        private static void PrintPage(object sender, PrintPageEventArgs ev)
        {
            // Draws the current page scaled to the full page bounds. For example, three streams
            // give three PrintPage calls, and HasMorePages turns false after the third.
            using (Metafile pageImage = new Metafile(m_streams[m_currentPageIndex]))
                ev.Graphics.DrawImage(pageImage, new Rectangle(0, 0, ev.PageBounds.Width, ev.PageBounds.Height));

            m_currentPageIndex++;
            ev.HasMorePages = (m_currentPageIndex < m_streams.Count);
        }

        private static int GetHundredthsOfInchFromMM(int mmLength, int lengthType)
        {
            // Both values of lengthType give the same result: 241 mm becomes 949, 140 mm becomes
            // 551, 78 mm becomes 307 and 61 mm becomes 240.
            int hundredthsLength = 0;

            if (lengthType == 1)
            {
                // 3.937... is 100 / 25.4, since PaperSize takes hundredths of an inch: 297 mm
                // gives 1169 and 210 mm gives 827.
                hundredthsLength = (int)Math.Round(3.937007874016f * mmLength);
            }
            else
            {
                hundredthsLength = (int)Math.Round(3.937007874016f * mmLength);
            }

            return hundredthsLength;
        }

    }
}
