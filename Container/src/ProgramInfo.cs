/*
 * A settings bag that a program fills in through the InitInfoRequired event before ProgramRunner
 * builds anything. InitInfoRequiredEventArgs hands the handler the runner's own ProgramInfo, and
 * the handler sets its properties in place. ProgramRunner then reads the config, its converter,
 * the backup engine, the static data, the main window text and SizeProperties.MainFormSize from
 * it.
 */
using System;
using System.Drawing;

namespace Container
{
    using Container.Services.BackupEngine;
    using Container.Services.Config;
    using Container.StaticData;

    /// <summary>
    /// What a program tells the runner about itself before it runs.
    /// </summary>
    public class ProgramInfo
    {
        public IStaticData StaticData { get; set; }
        public ConfigConverterBase ConfigConverter { get; set; }
        public IConfigProps Config { get; set; }
        public BackupEngine BackupController { get; set; }
        public string[] Args { get; set; }
        public string BalloonTitle { get; set; }
        public string BalloonStillRunningText { get; set; }
        public string AboutWebsiteCaption { get; set; }
        public string UpdateVersionLink { get; set; }
        public string AboutWebsiteLink { get; set; }
        public string MainFormText { get; set; }
        public string CopyrightText { get; set; }
        public string LicenseExpiredActionMessage { get; set; }
        public string BuyLink { get; set; }
        public string ContactSupportLink { get; set; }
        public string GiveFeedbackLink { get; set; }
        public string DeployUrl { get; set; }
        public string AppId { get; set; }
        public int AppCode { get; set; }
        public string OnlineKBLink { get; set; }
        public string BackupToCloudLink { get; set; }
        /// <summary>
        /// ProgramRunner reads MainFormSize from this object, so the handler has to set it.
        /// </summary>
        public SizeProperties SizeProperties { get; set; }
    }

    public class SizeProperties
    {
        public Size MainFormSize { get; set; }
        public double SettingsRatio { get; set; }
    }

    public class InitInfoRequiredEventArgs : EventArgs
    {
        public InitInfoRequiredEventArgs(ProgramInfo info)
        {
            this.Info = info;
        }

        /// <summary>
        /// The setter is private, so a handler can change the object's properties but cannot swap
        /// in another ProgramInfo.
        /// </summary>
        public ProgramInfo Info { get; private set; }
    }
}
