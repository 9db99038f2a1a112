/*
 * Builds the data tables that feed the report and label templates, taking each document from a
 * JSON web service. Every fetch goes through GetReportData, which sends a GET to HttpURL plus an
 * id with the stored token and parses the reply, where data.order_type picks both the columns made
 * by InitDataTable and the fields copied in. GetReportHeader must run before GetReportDetailsList,
 * because detail rows for most types copy values from the single header row it keeps in
 * DTReportHeader. The other methods post a print status, refresh an expired token and register
 * this machine; the last two both send a value derived from the CPU's processor id.
 */
#region using...
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Data.SqlClient;
using Microsoft.Reporting.WinForms;
using System.Net.NetworkInformation;
using ThoughtWorks.QRCode.Codec;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using PelvaRia.Entity;
using System.Management;
#endregion

namespace PelvaRia.BLL
{
    /// <summary>
    /// Holds no connection state of its own: the token, app id and QR settings are read from a new
    /// ReportParameterEntity on each call, and only HttpURL, ReportName and DTReportHeader live on
    /// the instance.
    /// </summary>
    public class ReportBLL
    {
        /// <summary>
        /// Base address that each fetch appends an id to; updateToken and reg instead append
        /// "token" and "reg" to the address they are given.
        /// </summary>
        public string HttpURL { get; set; }//接口url取得值写进来
        public string ReportName { get; set; }//模板名称取得值写进来
        /// <summary>
        /// Set by GetReportHeader and read by GetReportDetailsList, so it holds the header of the
        /// last document fetched.
        /// </summary>
        public DataTable DTReportHeader { get; set; }//页头table
        /// <summary>
        /// Each read builds a new, empty table named DS_SimpleLabel with the ten string columns
        /// Label1 to Label10.
        /// </summary>
        public DataTable InitSimpleLabeTable//标签专用,固定
        {
            get
            {
                // The 5 has no effect, because the DS_SimpleLabel case never looks at invoiceType.
                return InitDataTable("DS_SimpleLabel", 5);
            }
        }

        /// <summary>
        /// 获取报表PO数据
        /// </summary>
        public DataTable GetReportHeader(string poNo)
        {
            // The order number is appended to HttpURL with no separator, so HttpURL must already
            // end where the id begins.
            string strURL = HttpURL + poNo;

            // The reply must be JSON with a data object holding order_type; if either is missing,
            // the parse or the int.Parse below throws.
            string strResult = GetReportData(strURL, "GET");

            JObject resultJson = JObject.Parse(strResult);    //json解析
            JObject dataJson = (JObject)resultJson["data"];    //data对象

            int invoiceType = int.Parse(dataJson["order_type"].ToString());
            // The column set depends on the type: type 10 gets a short table with PONo, color,
            // batch, SalesOrderNo, printType and InvoiceType, and every other type gets the long
            // layout.
            DataTable dt = InitDataTable("DS_ReportHeader", invoiceType);
            DataRow dr = dt.NewRow();

            // Column lookup in a DataTable falls back to a case-insensitive match, so "Color" and
            // "Batch" land in the columns named color and batch; custom_name and custom_phone are
            // stored there as they stand.
            if (invoiceType == 10)
            {
                dr["PONo"] = dataJson["orderId"].ToString();
                dr["Color"] = dataJson["custom_name"].ToString();
                dr["Batch"] = dataJson["custom_phone"].ToString();
                // SalesOrderNo and InvoiceType are Int32 columns in this layout, so the strings
                // are converted when assigned, and a value that is not a whole number throws.
                dr["SalesOrderNo"] = dataJson["saleOrderId"].ToString();
                dr["InvoiceType"] = dataJson["order_type"].ToString();
                dr["printType"] = dataJson["printType"].ToString();
            }
            else if (invoiceType == 7)
            {
                // Type 7 fills the purchase columns, which exist in the long layout of every type
                // other than 10, and writes PONo and orderNo from the same orderNo field.
                dr["PONo"] = dataJson["orderNo"].ToString();

                dr["orderNo"] = dataJson["orderNo"].ToString();
                dr["InvoiceType"] = "7";
                dr["supplierName"] = dataJson["supplierName"].ToString();
                dr["tel"] = dataJson["tel"].ToString();
                dr["fax"] = dataJson["fax"].ToString();
                dr["create_time"] = dataJson["create_time"].ToString();
                dr["title"] = dataJson["title"].ToString();
                dr["printType"] = dataJson["printType"].ToString();
                dr["odRemark"] = dataJson["odRemark"].ToString();
                // Only printType "1" gets the two fixed contact lines; any other value leaves both
                // columns as empty strings.
                if (dataJson["printType"].ToString() == "1")
                {
                    dr["purchaseTel"] = "采购部Tel:000-0000001 Fax:000-0000002";
                    dr["developTel"] = "开发部Tel:000-0000003 Fax:000-0000004";
                }
                else
                {
                    dr["purchaseTel"] = "";
                    dr["developTel"] = "";
                }
            }
            else
            {
                // Every type other than 7 and 10 takes this branch, so each field read here must
                // be in the reply or ToString on the missing token throws.
                dr["PONo"] = dataJson["orderId"].ToString();
                dr["CustomerName"] = dataJson["custom_name"].ToString();
                dr["PhoneNumber"] = dataJson["custom_phone"].ToString();
                dr["InvoiceType"] = dataJson["order_type"].ToString();
                // ConvertDateTime turns an unparseable time into the current time, so these
                // DateTime columns never hold an empty value.
                dr["CreateDate"] = ConvertDateTime(dataJson["create_time"].ToString());
                dr["PushTime"] = ConvertDateTime(dataJson["pushTime"].ToString());
                dr["CreatedBy"] = dataJson["create_by"].ToString();
                dr["QRCodeText"] = dataJson["QRcode"].ToString();
                // The QR bitmap is disposed right after it is turned into BMP bytes; the row keeps
                // only the bytes, in the QRcode column, which "QRCode" reaches through the
                // case-insensitive lookup.
                using (Image qrImage = GetQRCode(dataJson["QRcode"].ToString()))
                    dr["QRCode"] = ImageToBytes(qrImage, ImageFormat.Bmp);

                var str = dataJson["delivering_warehouse"].ToString();

                // Keeps at most the first 8 characters; for example a 12-character warehouse name
                // is stored as its first 8.
                dr["DeliveringWarehouse"] = str.Length > 8 ? str.Substring(0, 8)
                    : str;
                dr["StockedWarehouse"] = dataJson["stocked_warehouse"].ToString();
                dr["OrderMark"] = dataJson["orderMark"].ToString();
                dr["DeliveryMethod"] = dataJson["delivery"].ToString();
                dr["SalesMan"] = dataJson["salesman"].ToString();
                dr["SalesOrderNo"] = dataJson["saleOrderId"].ToString();
                var saleOrderNo = dataJson["saleOrderId"].ToString();
                // Remove(0, Length - 6) keeps the last six characters, so "SO12345678" (10
                // characters) drops 4 and gives "345678"; an id shorter than six characters makes
                // the count negative and Remove throws.
                if (invoiceType == 4)
                    dr["SalesOrderNo6"] = saleOrderNo.Remove(0, saleOrderNo.Length - 6);
                else if (invoiceType == 6)
                    dr["forfeit"] = dataJson["forfeit"].ToString();
                else
                    dr["SalesOrderNo6"] = "";
                dr["Remark"] = dataJson["remark"].ToString();
                dr["PayMethod"] = dataJson["payMethod"].ToString();
                dr["SaleOrderId"] = dataJson["saleOrderId"].ToString();
                // Only type 1 reads the delivery address and area; other types leave those columns
                // null.
                if (invoiceType == 1)
                {
                    dr["address"] = dataJson["address"].ToString();
                    dr["dArea"] = dataJson["dArea"].ToString();
                }
                // amount is a decimal column and moling a string column; both are filled only for
                // types 1 and 6.
                if (invoiceType == 1 || invoiceType == 6)
                {
                    dr["amount"] = dataJson["amount"].ToString();

                    dr["moling"] = dataJson["moling"].ToString();
                }
            }

            // The table always holds exactly one row, and the details step reads it as Rows[0].
            dt.Rows.Add(dr);
            DTReportHeader = dt;
            return dt;
        }

        /// <summary>
        /// 计算时间
        /// </summary>
        /// <param name="strDateTime"></param>
        /// <returns></returns>
        private DateTime ConvertDateTime(string strDateTime)
        {
            // TryParse uses the current culture, so which date text parses depends on the
            // machine's regional settings.
            DateTime dtTime;
            if (DateTime.TryParse(strDateTime, out dtTime))
            {
                return dtTime;
            }
            else
            {
                // For example an empty string or "null" gives back DateTime.Now rather than an
                // error.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// 获取报表List数据
        /// </summary>
        public DataTable GetReportDetailsList(string poNo)
        {
            // Fetches the same kind of reply as GetReportHeader, so the id and HttpURL must point
            // at a document whose data holds order_type and list.
            string strURL = HttpURL + poNo;
            string strResult = GetReportData(strURL, "GET");

            JObject resultJson = JObject.Parse(strResult);    //json解析

            // The type is read again here, not taken from DTReportHeader, and it must match the
            // header fetched earlier, because the rows below copy header columns that exist only
            // in the long layout.
            int invoiceType = int.Parse(resultJson["data"]["order_type"].ToString());
            DataTable dt = InitDataTable("DS_ReportDetails", invoiceType);
            DataRow dr;

            // A missing list, or one that is an empty string, gives an empty table that still has
            // all of its columns.
            if (resultJson["data"]["list"] == null ||
                          resultJson["data"]["list"].ToString() == "")
            {
                return dt;
            }

            // The cast throws if list is present but is not an array.
            JArray productList = (JArray)resultJson["data"]["list"];    //data集合

            for (int i = 0; i < productList.Count; i++)
            {
                JObject varProduct = (JObject)productList[i];    //单个记录 

                dr = dt.NewRow();

                // A type 10 reply still adds one row per list entry, but no fields are set, so
                // each row has only null values.
                if (invoiceType != 10)                      //不为色样单，是报表单
                {
                    if (invoiceType == 7)
                    {
                        // Type 7 uses the lower-case purchase columns; the detail table also has
                        // "Remark" and "Qty" beside "remark" and "qty", so the exact case picks
                        // which column is filled.
                        dr["product"] = varProduct["product"].ToString();
                        // qty is a decimal column, so the text must be numeric.
                        dr["qty"] = varProduct["qty"].ToString();
                        dr["unit"] = varProduct["unit"].ToString();
                        dr["color"] = varProduct["color"].ToString();
                        dr["remark"] = varProduct["remark"].ToString();
                        dr["supplierCode"] = varProduct["supplierCode"].ToString();
                        dr["unitConversion"] = varProduct["unitConversion"].ToString();
                        dr["spec"] = varProduct["spec"].ToString();
                    }
                    else
                    {
                        dr["ProductNo"] = varProduct["product"].ToString();
                        dr["Details"] = varProduct["detail"].ToString();
                        dr["Units"] = varProduct["unit"].ToString();
                        dr["Remark"] = varProduct["mark"].ToString();

                        // These three values come from the header row and are repeated on every
                        // detail row, so each row can show them next to its own fields.
                        dr["DeliveringWarehouse"] = DTReportHeader.Rows[0]["DeliveringWarehouse"];
                        dr["StockedWarehouse"] = DTReportHeader.Rows[0]["StockedWarehouse"];
                        dr["OrderMark"] = DTReportHeader.Rows[0]["OrderMark"];

                        if (invoiceType == 4)                   //标签打印单
                        {
                            // A name of seven or more characters is cut to its first six, so
                            // "ABCDEFGH" becomes "ABCDEF"; shorter names are kept whole.
                            string custName = DTReportHeader.Rows[0]["CustomerName"].ToString();
                            dr["CustName7"] = custName.Length >= 7 ? custName.Substring(0, 6)
                            : custName;
                            dr["SalesOrderNo"] = DTReportHeader.Rows[0]["SalesOrderNo"];
                            dr["SalesOrderNo6"] = DTReportHeader.Rows[0]["SalesOrderNo6"];
                            dr["PrintDate"] = DTReportHeader.Rows[0]["CreateDate"];

                            // A new QR image is made from the header's QR text for each row, so
                            // each label row carries its own copy of the same bytes.
                            string strQRText = DTReportHeader.Rows[0]["QRCodeText"].ToString();
                            using (Image qrImage = GetQRCode(strQRText))
                                dr["QRcode"] = ImageToBytes(qrImage, ImageFormat.Bmp);
                            // Type 4 tables have no Qty column, so the quantity is not copied for
                            // labels; SubQty, CurPage and TotalPage are left for later code to
                            // fill.
                            dr["Batch"] = varProduct["batch"].ToString();
                        }
                        else
                        {
                            // Qty is a decimal column, so the total must be numeric text.
                            dr["Qty"] = varProduct["total"].ToString();
                            // Price, Location and ReturnQuantity exist only for the types whose
                            // table InitDataTable gave them, so these checks must keep matching
                            // the column checks there.
                            if (invoiceType == 1 || invoiceType == 6)
                            {
                                dr["Price"] = varProduct["price"].ToString();
                            }
                            if (invoiceType == 2)               //调拨单
                            {
                                dr["Location"] = varProduct["position"].ToString();
                            }
                            if (invoiceType == 3)               //退货单
                            {
                                dr["ReturnQuantity"] = varProduct["returnQuantity"].ToString();
                            }
                        }
                    }
                }

                // Each list entry adds exactly one row, in the order the service returned them.
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// 方允其规则列名
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="invoiceType"></param>
        /// <returns></returns>
        private DataTable InitDataTable(string dataType, int invoiceType)
        {
            // The table name is the dataset name the report template binds to, so it must match
            // the template.
            DataTable dt = new DataTable(dataType);//保存dataset的名称
            DataColumn dc = null;

            // An unknown dataType falls through every case and returns a table with no columns.
            switch (dataType)
            {
                case "DS_ToBePrint":
                    dc = dt.Columns.Add("AssID", typeof (string));
                    dc = dt.Columns.Add("PONo", typeof(string));
                    // Only the last column added is touched here, and a new DataColumn already
                    // allows nulls by default.
                    dc.AllowDBNull = true;//指示是否允许为Null的值
                    break;
                case "DS_ReportHeader":
                    dc = dt.Columns.Add("PONo", typeof(string));

                    // The break leaves the switch at once, so a type 10 header table never gets
                    // the long column set below.
                    if (invoiceType == 10)//色板单头部
                    {
                        dc = dt.Columns.Add("color", typeof(string));
                        dc = dt.Columns.Add("batch", typeof(string));
                        dc = dt.Columns.Add("SalesOrderNo", typeof(Int32));
                        dc = dt.Columns.Add("printType", typeof(string));
                        dc = dt.Columns.Add("InvoiceType", typeof(Int32));
                        break;
                    }

                    dc = dt.Columns.Add("CustomerName", typeof(string));
                    dc = dt.Columns.Add("PhoneNumber", typeof(string));
                    dc = dt.Columns.Add("InvoiceType", typeof(Int32));
                    dc = dt.Columns.Add("CreatedBy", typeof(string));
                    dc = dt.Columns.Add("CreateDate", typeof(DateTime));
                    dc = dt.Columns.Add("PushTime", typeof(DateTime));
                    dc = dt.Columns.Add("QRCodeText", typeof(string));
                    // Holds the QR image as BMP bytes made by ImageToBytes.
                    dc = dt.Columns.Add("QRcode", typeof(Byte[]));//图片
                    dc = dt.Columns.Add("DeliveringWarehouse", typeof(string));
                    dc = dt.Columns.Add("StockedWarehouse", typeof(string));
                    dc = dt.Columns.Add("OrderMark", typeof(string));
                    dc = dt.Columns.Add("SalesMan", typeof(string));
                    dc = dt.Columns.Add("SalesOrderNo", typeof(string));

                    dc = dt.Columns.Add("Remark", typeof(string));
                    dc = dt.Columns.Add("DeliveryMethod", typeof(string));
                    dc = dt.Columns.Add("PayMethod", typeof(string));
                    dc = dt.Columns.Add("SaleOrderId", typeof(string));

                    dc = dt.Columns.Add("WarehouseUser", typeof(string));
                    dc = dt.Columns.Add("CutUser", typeof(string));
                    dc = dt.Columns.Add("QA", typeof(string));

                    dc = dt.Columns.Add("SalesOrderNo6", typeof(string));

                    //采购单需要
                    dc = dt.Columns.Add("orderNo", typeof(string));//采购订单编号
                    // These purchase columns are added for every type other than 10, and they stay
                    // null unless the type 7 branch fills them.
                    dc = dt.Columns.Add("supplierName", typeof(string));//供货方
                    dc = dt.Columns.Add("tel", typeof(string));//供货方电话
                    dc = dt.Columns.Add("fax", typeof(string));//供货方传真
                    dc = dt.Columns.Add("create_time", typeof(string));//订单日期
                    dc = dt.Columns.Add("title", typeof(string));
                    dc = dt.Columns.Add("printType", typeof(string));
                    dc = dt.Columns.Add("odRemark", typeof(string));
                    dc = dt.Columns.Add("purchaseTel", typeof(string));
                    dc = dt.Columns.Add("developTel", typeof(string));

                    //领料单
                    dc = dt.Columns.Add("dArea", typeof(string));//地区
                    dc = dt.Columns.Add("address", typeof(string));//送货地址
                    // amount and forfeit are decimal columns, so the strings written into them
                    // must parse as numbers.
                    dc = dt.Columns.Add("amount", typeof(decimal));//总金额
                    dc = dt.Columns.Add("moling", typeof(string));//摩令
                    dc = dt.Columns.Add("forfeit", typeof(decimal));//赔偿金
                    break;
                // Columns shared by all detail types come first; the type then picks either the
                // label columns or the report columns.
                case "DS_ReportDetails":
                    dc = dt.Columns.Add("ProductNo", typeof(string));
                    dc = dt.Columns.Add("Details", typeof(string));
                    dc = dt.Columns.Add("Units", typeof(string));
                    dc = dt.Columns.Add("Remark", typeof(string));
                    dc = dt.Columns.Add("DeliveringWarehouse", typeof(string));
                    dc = dt.Columns.Add("StockedWarehouse", typeof(string));
                    dc = dt.Columns.Add("OrderMark", typeof(string));
                    dc = dt.Columns.Add("QRcode", typeof(Byte[]));

                    dc = dt.Columns.Add("Batch", typeof(string));

                    //采购单需要
                    dc = dt.Columns.Add("product", typeof(string));//报价单的物料编码
                    // Both qty and Qty are added for every type except 4, and the names differ
                    // only in case, so lookups must use the exact case.
                    dc = dt.Columns.Add("qty", typeof(decimal));//数量
                    dc = dt.Columns.Add("unit", typeof(string));//单位
                    dc = dt.Columns.Add("color", typeof(string));//颜色
                    dc = dt.Columns.Add("remark", typeof(string));//备注
                    dc = dt.Columns.Add("supplierCode", typeof(string));//供应商物料编码
                    dc = dt.Columns.Add("unitConversion", typeof(string));//任意数-符号-小数的数 
                    dc = dt.Columns.Add("spec", typeof(string));//物料名称+规格+成分 

                    // Label tables get paging and order columns and no Qty or PONo.
                    if (invoiceType == 4) ////标签打印单
                    {
                        dc = dt.Columns.Add("SubQty", typeof(decimal));
                        dc = dt.Columns.Add("CurPage", typeof(int));
                        dc = dt.Columns.Add("TotalPage", typeof(int));

                        //报表不会使用
                        dc = dt.Columns.Add("CustName7", typeof(string));
                        dc = dt.Columns.Add("SalesOrderNo", typeof(string));
                        dc = dt.Columns.Add("SalesOrderNo6", typeof(string));
                        dc = dt.Columns.Add("PrintDate", typeof(DateTime));
                    }
                    else
                    {
                        //报表需要的
                        dc = dt.Columns.Add("PONo", typeof(string));
                        // Price, Location and ReturnQuantity are added only for the types whose
                        // rows fill them in GetReportDetailsList.
                        dc = dt.Columns.Add("Qty", typeof(decimal));
                        if (invoiceType == 1 || invoiceType == 6)
                            dc = dt.Columns.Add("Price", typeof(decimal));
                        if (invoiceType == 2)
                            dc = dt.Columns.Add("Location", typeof(string));
                        if (invoiceType == 3)
                            dc = dt.Columns.Add("ReturnQuantity", typeof(string));//报表退货单
                    }
                    break;
                // Ten free string columns let one row fill a simple label layout.
                case "DS_SimpleLabel"://当前单记录使用LABEL打印
                    dc = dt.Columns.Add("Label1", typeof(string));
                    dc = dt.Columns.Add("Label2", typeof(string));
                    dc = dt.Columns.Add("Label3", typeof(string));
                    dc = dt.Columns.Add("Label4", typeof(string));
                    dc = dt.Columns.Add("Label5", typeof(string));
                    dc = dt.Columns.Add("Label6", typeof(string));
                    dc = dt.Columns.Add("Label7", typeof(string));
                    dc = dt.Columns.Add("Label8", typeof(string));
                    dc = dt.Columns.Add("Label9", typeof(string));
                    dc = dt.Columns.Add("Label10", typeof(string));
                    break;
            }
            return dt;
        }

        /// <summary>
        /// 获取需要打印列表
        /// </summary>
        public DataTable GetToBePrintList(string assID)
        {
            // Built before the fetch, so an empty reply still gives a table with its two columns.
            DataTable dt = InitDataTable("DS_ToBePrint", 0);
            string strURL = HttpURL + assID;
            string strResult = GetReportData(strURL, "GET");

            JObject resultJson = JObject.Parse(strResult);    //json解析

            // Here data must be an array of entries, not the object the report methods expect.
            if (resultJson["data"] == null || resultJson["data"].ToString() == "")
            {
                return dt;
            }

            // Each entry must be an object with printId, or the lookup below fails.
            JArray productList = (JArray)resultJson["data"];    //data集合

            for (int i = 0; i < productList.Count; i++)
            {
                JObject varProduct = (JObject)productList[i];    //单个记录 

                DataRow dr = dt.NewRow();
                // Every row repeats the assID asked for, and PONo holds that entry's printId.
                dr["AssID"] = assID;
                dr["PONo"] = varProduct["printId"].ToString();
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// 根据PONo更新打印状态
        /// </summary>
        public bool UpdateStatusByPO(string poNo)
        {
            // The token is read from a new entity, so a token stored by an earlier refresh in
            // GetReportData is used here only if the entity keeps it.
            ReportParameterEntity rep = new ReportParameterEntity();
            string token = rep.Token;//取得token
            string strURL = HttpURL;
            string CPUID = GetCPUID();

            // The body is the single form field id=poNo, posted to HttpURL as is, with no id
            // appended.
            string postDataStr = string.Format("id={0}", poNo);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
            // Setting the callback on ServicePointManager applies to every later HTTPS request in
            // the process, and it accepts a certificate only when there are no policy errors.
            if (strURL.Substring(0, 8) == "https://")
            {
                Console.WriteLine("\r\nhttps.");
                ServicePointManager.ServerCertificateValidationCallback = new
                    RemoteCertificateValidationCallback(CheckValidationResult);
            }

            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Method = "POST";
            // The token goes in a custom header named token, the same way curlUrl sends it.
            request.Headers["token"] = token;
            request.Timeout = 6000;
            request.KeepAlive = false;
            request.UserAgent = "MSIE 7.0; Windows NT 5.1";
            byte[] postData = Encoding.UTF8.GetBytes(postDataStr);
            request.ContentLength = postData.Length;
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(postData, 0, postData.Length);
            ServicePointManager.DefaultConnectionLimit = 200;
            // GetResponse throws a WebException on a timeout after 6000 ms or on an error status,
            // so the method returns true only when the server answered with a success status.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            request = null;
            response.GetResponseStream();
            // The reply body is never read; only the fact that a response arrived is used.
            response.Close();
            response = null;

            return true;
        }

        /// <summary>
        /// 更新token CPUID+appid+time  md5整个组合   以appid开头
        /// </summary>
        public string updateToken(string strURL)
        {
            //更新token
            strURL = strURL + "token";

            // The token request is built from the app id, the processor id and today's date, so it
            // changes each day and on each machine.
            ReportParameterEntity rep = new ReportParameterEntity();
            string appid = rep.AppId;

            string CPUID = GetCPUID();
            string CurDate = System.DateTime.Now.ToString("yyyyMMdd");
            // The hash is nested: for example with app id A, processor id P and date yyyyMMdd D,
            // the value is md5(A + md5(P + D)), each md5 being 32 lower-case hex characters.
            string md5Text = md5(appid + md5(CPUID + CurDate));
            // The app id is appended after the 32-character hash, so the server can split the two
            // by length.
            string strResult = md5Text + appid;

            // The combined value is sent as the token header of a GET to the token address, and
            // the raw JSON reply is returned to the caller.
            string curlResult = curlUrl(strURL, strResult);

            return curlResult;
        }

        /// <summary>
        /// 证书验证
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts the certificate only when there are no SSL policy errors, which is the same
            // rule the framework applies when no callback is set.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 访问地址得到返回值
        /// </summary>
        public string GetReportData(string strURL, string requestType)
        {
            // Every fetch reads the stored token first; a state of 10012 in the reply is what
            // marks it as expired.
            ReportParameterEntity rep = new ReportParameterEntity();
            string token = rep.Token;//取得token

            string strResult = curlUrl(strURL, token);

            JObject resultJson = JObject.Parse(strResult);    //json解析

            // The reply must hold a numeric state field, or int.Parse throws before the data is
            // returned.
            int state = int.Parse(resultJson["state"].ToString());

            if (state == 10012)//token失效 刷新token
            {
                // The refresh uses HttpURL plus "token", so it is sent to whatever base address
                // this instance holds.
                string tokenResult = updateToken(HttpURL);
                JObject tempResultJson = JObject.Parse(tokenResult);    //json解析

                int update_state = int.Parse(tempResultJson["state"].ToString());
                // Only a refresh state of 0 stores the new token and expiry; any other state
                // leaves the old token in place.
                if (update_state == 0)
                {
                    JObject tokenClass = (JObject)tempResultJson["data"];
                    rep.Token = tokenClass["token"].ToString();
                    rep.ExpireTime = tokenClass["expireTime"].ToString();
                }
            }

            // The first reply is returned unchanged even after a refresh, so the caller still gets
            // the expired-token reply, and the new token is only used by later calls.
            return strResult;
        }

        /// <summary>
        /// 以GET方式访问地址并返回结果
        /// </summary>
        public string curlUrl(string strURL, string token)
        {
            // The full URL and, below, the whole reply are written to the console on each call.
            Console.WriteLine("\r\nstrURL:{0}", strURL);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
            // Substring(0, 8) needs at least eight characters, so a shorter URL throws here.
            if (strURL.Substring(0, 8) == "https://")
            {
                Console.WriteLine("\r\nhttps.");
                ServicePointManager.ServerCertificateValidationCallback = new
                    RemoteCertificateValidationCallback(CheckValidationResult);
            }

            request.Method = "GET";
            request.Headers["token"] = token;
            // Timeout is in milliseconds, so a request with no answer within 6 seconds throws a
            // WebException.
            request.Timeout = 6000;
            request.KeepAlive = false;
            request.UserAgent = "MSIE 7.0; Windows NT 5.1";
            ServicePointManager.DefaultConnectionLimit = 200;
            HttpWebResponse response;

            // Error statuses make GetResponse throw, so only successful replies reach the reading
            // loop.
            response = (HttpWebResponse)request.GetResponse();

            request = null;
            Stream myResponseStream = response.GetResponseStream();
            Encoding encode = Encoding.GetEncoding("utf-8");
            StreamReader myStreamReader = new System.IO.StreamReader(myResponseStream, encode);
            Console.WriteLine("\r\nResponse stream received.");
            // The body is read as UTF-8 in blocks of up to 256 characters and joined until Read
            // returns 0 at the end of the stream.
            Char[] read = new Char[256];
            int count = myStreamReader.Read(read, 0, 256);
            String strResult = "";
            while (count > 0)
            {
                String str = new String(read, 0, count);
                count = myStreamReader.Read(read, 0, 256);
                strResult += str;
            }
            // The response is closed before the reader, and both are released here only on the
            // normal path.
            response.Close();
            response = null;
            myStreamReader.Close();

            Console.WriteLine("\r\nstrResult:{0}", strResult);
            return strResult;
        }

        #region md5算法
        /// <summary>
        /// HASH MD5加密[转换16进制]
        /// </summary>
        /// <param name="Text"></param>
        /// <returns></returns>
        public string md5(string Text)
        {
            // Encoding.Default is the system's ANSI code page on .NET Framework, so non-ASCII text
            // can hash differently on machines with other code pages.
            byte[] Text_Bytes = System.Text.Encoding.Default.GetBytes(Text);
            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5
                    = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(Text_Bytes); //加密数据的散列值,注意其中在2.0版只接受类型byte[]
                string sMD5 = "";
                // Each of the 16 hash bytes becomes two hex digits, with a leading 0 for values
                // under 16, so 0x0A becomes "0A" and the result is always 32 characters.
                foreach (byte bhash in retVal)
                {
                    if (bhash < 16)
                        sMD5 = sMD5 + "0" + bhash.ToString("X");
                    else
                        sMD5 += bhash.ToString("X");
                }
                // The hex is lower-cased, so the server must compare against lower-case hashes.
                return sMD5.ToLower();

            }
            catch
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// 生成二位条形码
        /// </summary>
        private Image GetQRCode(string qrCodeText)
        {
            // The QR version and error-correction letter come from the entity, while the scale and
            // encoding mode are fixed here.
            ReportParameterEntity rep = new ReportParameterEntity();

            QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
            // encodeMode is fixed to "Byte", so only the first branch runs and the text is always
            // encoded in byte mode.
            string encodeMode = "Byte";
            if (encodeMode == "Byte")
            {
                qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            }
            else if (encodeMode == "AlphaNumeric")
            {
                qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.ALPHA_NUMERIC;
            }
            else if (encodeMode == "Numeric")
            {
                qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.NUMERIC;
            }
            // A scale of 4 draws each QR module as a 4-pixel square.
            qrCodeEncoder.QRCodeScale = 4;
            qrCodeEncoder.QRCodeVersion = rep.QRCodeVersion;
            // Only L, M, Q or H change the level; any other value keeps the encoder's default
            // level.
            string errorCorrect = rep.QRCodeErrorCorrect;
            if (errorCorrect == "L")
            {
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.L;
            }
            else if (errorCorrect == "M")
            {
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            }
            else if (errorCorrect == "Q")
            {
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.Q;
            }
            else if (errorCorrect == "H")
            {
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.H;
            }

            //返回图片文件
            return qrCodeEncoder.Encode(qrCodeText);
        }

        /// <summary>
        /// Image转换成Byte[];
        /// </summary>
        /// <param name="imageFormat"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        private byte[] ImageToBytes(Image image, ImageFormat imageFormat)
        {
            // A null image gives null, and that null is then stored in the byte-array column.
            if (image == null)
            {
                return null;
            }
            byte[] data = null;
            using (MemoryStream ms = new MemoryStream())
            {
                // The image is copied into a new Bitmap before saving, and the bytes are then read
                // back from the start of the stream.
                using (Bitmap bitmap = new Bitmap(image))
                {
                    bitmap.Save(ms, imageFormat);
                    ms.Position = 0;
                    data = new byte[ms.Length];
                    ms.Read(data, 0, Convert.ToInt32(ms.Length));
                    ms.Flush();
                }
            }
            return data;
        }

        /// <summary>
        /// 获取电脑的CPU序列号
        /// </summary>
        /// <returns></returns>
        public string GetCPUID()
        {
            // Returns an empty string when WMI lists no processors.
            string strCpuID = "";
            // Reads the Win32_Processor class through WMI, so this works only on Windows with WMI
            // available.
            ManagementClass mc = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Each instance overwrites the last, so on a machine with several processors the
                // last one's id is kept.
                strCpuID = mo.Properties["ProcessorId"].Value.ToString();//Win32_Processor.
            }

            return strCpuID;
        }

        /// <summary>
        /// 注册CPUID
        /// </summary>
        /// <returns></returns>
        public string reg(string strURL, string rcode)
        {
            // The address is given by the caller, not taken from HttpURL, and "reg" is appended
            // with no separator.
            strURL = strURL + "reg";

            string CPUID = GetCPUID();
            // Sends the processor id as idcode together with the caller's rcode as a form-encoded
            // POST body.
            string postDataStr = string.Format("idcode={0}&rcode={1}", CPUID, rcode);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
            if (strURL.Substring(0, 8) == "https://")
            {
                Console.WriteLine("\r\nhttps.");
                ServicePointManager.ServerCertificateValidationCallback = new
                    RemoteCertificateValidationCallback(CheckValidationResult);
            }

            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.Method = "POST";
            request.Timeout = 6000;
            request.KeepAlive = false;
            request.UserAgent = "MSIE 7.0; Windows NT 5.1";
            // ContentLength is the byte count of the UTF-8 body, so the header matches what is
            // written to the stream.
            byte[] postData = Encoding.UTF8.GetBytes(postDataStr);
            request.ContentLength = postData.Length;
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(postData, 0, postData.Length);
            ServicePointManager.DefaultConnectionLimit = 200;
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            request = null;


            // The reply is read the same way as in curlUrl: UTF-8, in 256-character blocks, until
            // the end of the stream.
            Stream myResponseStream = response.GetResponseStream();
            Encoding encode = Encoding.GetEncoding("utf-8");
            StreamReader myStreamReader = new System.IO.StreamReader(myResponseStream, encode);
            Console.WriteLine("\r\nResponse stream received.");
            Char[] read = new Char[256];
            int count = myStreamReader.Read(read, 0, 256);
            String strResult = "";
            while (count > 0)
            {
                String str = new String(read, 0, count);
                count = myStreamReader.Read(read, 0, 256);
                strResult += str;
            }
            response.Close();
            response = null;
            myStreamReader.Close();

            // Returns the raw reply text; any parsing of the registration result is left to the
            // caller.
            return strResult;
        }
    }
}
