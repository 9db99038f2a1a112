/*
 * Polls for orders waiting to be printed and prints each one as a report or as a run of labels.
 * OnStartPrint starts a ten-second timer whose handler calls PrintNow, and the isBusy flag makes
 * ticks that arrive during a run return at once. PrintNow fetches two lists through rptBll, one
 * for label orders and one for the rest, and prints the label list first. For each row it loads
 * the header and details, chooses an RDLC file by InvoiceType and hands it to PrintReportDetails,
 * which fills a ReportViewer's local report and passes it to ReportClass. A successful print is
 * followed by a status update for that order, and every row ends with one log line.
 */
using Microsoft.Reporting.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using PelvaRia.BLL;
using System.Data;
using PelvaRia.Entity;
using PelvaRia.Util;
using System.Windows.Forms;
using System.Timers;

namespace PelvaRia
{
    public class PrintTask
    {
        /// <summary>
        /// Interval is set in OnStartPrint; System.Timers.Timer raises Elapsed on a thread-pool
        /// thread, not on the UI thread.
        /// </summary>
        private System.Timers.Timer printTimer = new System.Timers.Timer();
        /// <summary>
        /// One ReportBLL serves every request, and its HttpURL is switched before each kind of
        /// call, so each call below sets it first.
        /// </summary>
        private ReportBLL rptBll = new ReportBLL();
        /// <summary>
        /// Source of the service URLs and asset IDs read on every run.
        /// </summary>
        private ReportParameterEntity entity = new ReportParameterEntity();
        /// <summary>
        /// Created for each order and disposed after it in PrintReportDetails.
        /// </summary>
        private Microsoft.Reporting.WinForms.ReportViewer rptViewer;
        /// <summary>
        /// True while a tick's PrintNow is running; PrintTimer_Elapsed skips any tick that finds it
        /// set.
        /// </summary>
        private bool isBusy = false;

        public void OnStartPrint()
        {
            this.printTimer.Elapsed += PrintTimer_Elapsed;
            // The interval is in milliseconds, so the list is polled every 10 seconds.
            this.printTimer.Interval = 10000;
            this.printTimer.Enabled = true;
            this.printTimer.Start();
        }

        private void PrintTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!isBusy)
            {
                isBusy = true;
                try
                {

                    PrintNow();
                }
                catch (Exception ee)
                {
                   // The exception is logged and not rethrown, and finally clears isBusy so the
                   // next tick can start a new run.
                   LogHelper.WriteLog("Failed", ee);
                }
                finally {
                    isBusy = false;
                }

            }
        }

        /// <summary>
        /// Reports live in a Reports folder beside the executable, e.g. D:\App\PelvaRia.exe gives
        /// D:\App\Reports\Report1.rdlc.
        /// </summary>
        private string ReportPathName(string reportName)
        {
            string startPath = Application.ExecutablePath;
            // Adding one to LastIndexOf keeps the trailing backslash, so the folder name can be
            // appended directly.
            string reportPath = startPath.Substring(0, startPath.LastIndexOf(@"\") + 1);
            return reportPath + @"Reports\" + reportName;
        }

        public void PrintNow()
        {

            // Set at the start of each run because the per-order calls leave HttpURL pointing at
            // another service.
            rptBll.HttpURL = entity.ToBePrintURL;
            DataTable dt = rptBll.GetToBePrintList(entity.AssetID);
            DataTable dtLabel = rptBll.GetToBePrintList(entity.LabelAssetID);
            // Label orders are printed before the other orders; each list is handled on its own,
            // and a null or empty one is skipped.
            PrintNow(dtLabel);
            PrintNow(dt);
        }

        private void PrintNow(DataTable dtToBePrint) {

            if (dtToBePrint != null && dtToBePrint.Rows.Count > 0)
            {


                bool result = true;
                string strLog = "";

                foreach (DataRow dr in dtToBePrint.Rows)
                {
                    // Reset for each row so one order's outcome and log text do not carry into the
                    // next.
                    result = true;
                    strLog = "";
                    try
                    {
                        // Set on every row because a successful previous row left HttpURL on
                        // UpdateStatusURL.
                        rptBll.HttpURL = entity.ReportHeaderURL;
                        // PONo identifies the order for the header, details and status calls.
                        string printID = dr["PONo"].ToString();
                        strLog = string.Format("PrintID:{0}", printID);
                        DataTable dtHeader = rptBll.GetReportHeader(printID);
                        DataTable dtDetails = rptBll.GetReportDetailsList(printID);

                        // Orders with no detail rows are neither printed nor updated, and result
                        // stays true for them.
                        if (dtDetails != null && dtDetails.Rows.Count > 0)
                        {
                            // An empty header table or a non-numeric InvoiceType throws here, and
                            // the catch below logs the row as failed.
                            int invoiceType = int.Parse(dtHeader.Rows[0]["InvoiceType"].ToString());
                            string reportName = "";
                            switch (invoiceType)
                            {
                                // Types 1 and 6 share Report1.rdlc; types 4 and 5 map to files
                                // that PrintReportDetails prints as labels.
                                case 1:
                                case 6:
                                    reportName = ReportPathName("Report1.rdlc");
                                    break;

                                case 2:
                                    reportName = ReportPathName("Report2.rdlc");
                                    break;

                                case 3://ReturnedNote
                                    reportName = ReportPathName("ReturnedNote.rdlc");
                                    break;

                                case 4:
                                    reportName = ReportPathName("Report3.rdlc");
                                    break;

                                case 5:
                                    reportName = ReportPathName("Report4.rdlc");
                                    break;

                                case 7://Purchase
                                    reportName = ReportPathName("Purchase.rdlc");
                                    break;

                            }
                            // Appends the type and timestamp, so the final log line reads
                            // PrintID;Order Type;Print Date;Print Result.
                            strLog = string.Format("{0};Order Type:{1};Print Date:{2}", strLog, invoiceType, DateTime.Now.ToString("G"));
                            bool printResult = PrintReportDetails(reportName, dtHeader, dtDetails, "");
                            result = printResult;
                            // The order is marked printed only when printing returned true. The
                            // result of printing, or else of the update call, is the logged result.
                            if (printResult)
                            {
                                rptBll.HttpURL = entity.UpdateStatusURL;
                                result = rptBll.UpdateStatusByPO(printID);
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        // Any exception in this row, including one from the status update, marks
                        // it failed, and the loop goes on with the next row.
                        result = false;
                        LogHelper.WriteLog(strLog, ee);
                    }
                    finally {
                        // Runs for every row, so each order produces exactly one result line,
                        // after the exception log if there was one.
                        string printResult = result ? "Sucess" : "Failed";
                        strLog = string.Format("{0};Print Result:{1}", strLog,  printResult );
                        LogHelper.WriteLog(strLog);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when an exception escapes the report setup or printing, and the
        /// viewer is disposed on both paths.
        /// </summary>
        private bool PrintReportDetails(string reportName, DataTable dtHeader, DataTable dtDetails, string printerName)
        {
            bool result = true;
            // The finally block disposes and nulls the viewer, so every order gets a new viewer
            // with no data sources left from the previous one.
            if (this.rptViewer == null)
            {
                this.rptViewer = new Microsoft.Reporting.WinForms.ReportViewer();
            }

            try
            {
                // reportName comes from ReportPathName, so the RDLC file is loaded from the
                // Reports folder.
                rptViewer.LocalReport.ReportPath = reportName;
                // Parsed again from the header; the caller has already checked that dtDetails has
                // rows.
                int invoiceType = int.Parse(dtHeader.Rows[0]["InvoiceType"].ToString());

                if (invoiceType == 4)
                {
                    //split 20   5*4  
                    List<decimal> listQty = new List<decimal>();
                    // listQty and listBatch stay parallel: index i holds the quantity and batch
                    // for label page i.
                    List<string> listBatch = new List<string>();
                    for (int i = 0; i < dtDetails.Rows.Count; i++)
                    {
                        string strDetail = dtDetails.Rows[i]["Details"].ToString();
                        string strBatch = dtDetails.Rows[i]["Batch"].ToString();
                        // Details holds comma-separated entries, each either count*quantity or a
                        // lone quantity. For example, 5*4, 3 gives five labels of 4 and one label
                        // of 3, six in all.
                        string[] tempArray = strDetail.Split(',');
                        foreach (string temp in tempArray)
                        {
                            string[] tempqty = temp.Trim().Split('*');
                            if (tempqty.Length > 0)
                            {
                                int numQty = 1;
                                decimal dQty = 1;

                                try
                                {
                                    if (tempqty.Length > 1)
                                    {
                                        numQty = int.Parse(tempqty[0]);
                                        dQty = decimal.Parse(tempqty[1]);
                                    }
                                    else
                                    {
                                        dQty = decimal.Parse(tempqty[0]);
                                    }
                                }
                                catch (Exception)
                                {
                                    // A part that fails to parse is zeroed, so the check below
                                    // drops it instead of failing the order; a zero or negative
                                    // count or quantity is dropped the same way.
                                    numQty = 0;
                                    dQty = 0;
                                }

                                if (numQty > 0 && dQty > 0)
                                {
                                    for (int j = 0; j < numQty; j++)
                                    {
                                        listQty.Add(dQty);
                                        listBatch.Add(strBatch);
                                    }
                                }
                            }
                        }
                    }

                    if (listQty.Count > 0)
                    {
                        // Every label reuses row 0: its TotalPage, SubQty, CurPage and Batch are
                        // overwritten before each render, so the report sees one label's values at
                        // a time. With the example above, TotalPage is 6 and CurPage runs from 1
                        // to 6.
                        dtDetails.Rows[0]["TotalPage"] = listQty.Count;
                        int CurPage = 1;
                        for(int i = 0; i< listQty.Count; i++)
                        {
                            dtDetails.Rows[0]["SubQty"] = listQty[i];
                            dtDetails.Rows[0]["CurPage"] = CurPage;
                            dtDetails.Rows[0]["Batch"] = listBatch[i];
                            rptViewer.LocalReport.DataSources.Add(new Microsoft.Reporting.WinForms.ReportDataSource("DS_ReportDetails", dtDetails));
                            // Each call renders and prints at once, so labels come out one per
                            // pass of the loop.
                            ReportClass.PrintLable(rptViewer.LocalReport);
                            CurPage++;

                        }
                       
                    }
                    else {
                        // Reached when no entry parsed to a positive count and quantity; nothing
                        // is printed and the method still returns true.
                        LogHelper.WriteLog(string.Format("The data {0} is wrong, please correct it.", dtDetails.Rows[0]["Details"].ToString()));
                    }
                   
                }
                else if (invoiceType == 5)
                {

                    // Remark holds semicolon-separated fields, which are placed seven to a label.
                    string strRemark = dtDetails.Rows[0]["Remark"].ToString().Trim();
                    if (strRemark != string.Empty)
                    {
                        // 7 fields per label
                        string[] strRemarkArray = strRemark.Split(';');
                        int totalLabelFiledSize = strRemarkArray.Length;
                        int remainingFiled = totalLabelFiledSize % 7;
                        // Rounds up: 10 fields give 10 % 7 = 3, so labelNum is 2, and the second
                        // label gets fields 7 to 9 followed by four empty ones.
                        int labelNum = remainingFiled > 0 ? totalLabelFiledSize / 7 + 1 : totalLabelFiledSize / 7;
                        // One row is added once and its first seven columns are overwritten for
                        // each label, so the table needs at least seven columns.
                        DataTable dtLabel = new BLL.ReportBLL().InitSimpleLabeTable;
                        DataRow newRow = dtLabel.NewRow();
                        dtLabel.Rows.Add(newRow);
                        for (int i = 0; i < labelNum; i++)
                        {
                            for (int j = 0; j < 7; j++)
                            {
                                string printRemark = i * 7 + j < totalLabelFiledSize ? strRemarkArray[i * 7 + j] : string.Empty;
                                // Spaces are put around each colon, so Size:M prints as Size : M.
                                printRemark = printRemark.Replace(":", " : ");
                                newRow[j] = printRemark;
                            }
                            rptViewer.LocalReport.DataSources.Add(new Microsoft.Reporting.WinForms.ReportDataSource("DS_ReportDetails", dtLabel));
                            ReportClass.PrintLable(rptViewer.LocalReport);
                        }

                    }
                }
                else
                {
                    // Parameters come from a new ReportParameterEntity keyed by invoiceType, and
                    // the data source names must match the dataset names in the RDLC file.
                    rptViewer.LocalReport.SetParameters(new ReportParameterEntity().GetReportParameter(invoiceType));
                    rptViewer.LocalReport.DataSources.Add(new Microsoft.Reporting.WinForms.ReportDataSource("DS_ReportHeader", dtHeader));
                    rptViewer.LocalReport.DataSources.Add(new Microsoft.Reporting.WinForms.ReportDataSource("DS_ReportDetails", dtDetails));
                    // ReportClass.Print chooses the page layout from invoiceType, so type 7 is
                    // printed landscape.
                    ReportClass.Print(rptViewer.LocalReport, invoiceType);
                }



                result = true;
            }
            catch (Exception ex)
            {

                result = false;
                LogHelper.WriteLog(result.ToString(), ex);

            }
            finally
            {
                this.rptViewer.Dispose();
                this.rptViewer = null;
            }
            return result;
        }

        /// <summary>
        /// Stops further ticks, but a run already inside PrintNow is not interrupted.
        /// </summary>
        public void OnStopPrint()
        {
            if (this.printTimer != null)
            {
                this.printTimer.Enabled = false;
                this.printTimer.Stop();

            }
        }

    }
}
