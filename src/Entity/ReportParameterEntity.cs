using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Reporting.WinForms;

namespace PelvaRia.Entity
{
    /// <summary>
    /// The program's settings, read from appSettings in its config file. Token and ExpireTime are
    /// written back there, so every later instance and the next start read the new values.
    /// </summary>
    public class ReportParameterEntity
    {
        public string ToBePrintURL { get { return Setting("ToBePrintURL"); } }//待打印列表接口
        public string ReportHeaderURL { get { return Setting("ReportHeaderURL"); } }//报表数据接口
        public string UpdateStatusURL { get { return Setting("UpdateStatusURL"); } }//更新打印状态接口
        public string AssetID { get { return Setting("AssetID"); } }
        public string LabelAssetID { get { return Setting("LabelAssetID"); } }
        public string LabelPrinter { get { return Setting("LabelPrinter"); } }
        public string AppId { get { return Setting("AppId"); } }
        public int QRCodeVersion { get { return int.Parse(Setting("QRCodeVersion")); } }
        public string QRCodeErrorCorrect { get { return Setting("QRCodeErrorCorrect"); } }

        public string Token
        {
            get { return Setting("Token"); }
            set { SaveSetting("Token", value); }
        }

        public string ExpireTime
        {
            set { SaveSetting("ExpireTime", value); }
        }

        /// <summary>
        /// The report's title for an order type, from the setting "ReportTitle" + invoiceType.
        /// </summary>
        public List<ReportParameter> GetReportParameter(int invoiceType)
        {
            List<ReportParameter> list = new List<ReportParameter>();
            list.Add(new ReportParameter("ReportTitle", Setting("ReportTitle" + invoiceType)));
            return list;
        }

        /// <summary>
        /// The config file of this AppDomain, read anew each time. Under Mono,
        /// ConfigurationManager.AppSettings reads another file in a second AppDomain and keeps its
        /// old values after RefreshSection.
        /// </summary>
        private static Configuration OpenConfig()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        private void SaveSetting(string key, string value)
        {
            Configuration config = OpenConfig();
            config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
        }

        private static string Setting(string key)
        {
            KeyValueConfigurationElement setting = OpenConfig().AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }
    }
}
