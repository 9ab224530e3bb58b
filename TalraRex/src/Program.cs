/*
 * Starts the application by giving a ProgramRunner its texts, config, converter, backup engine and
 * settings, then running it. All settings are filled in the InitInfoRequired handler, which is
 * attached before Run is called. Inside the handler, StaticData and Config are set before the
 * backup engine is built, because the engine's constructor arguments read both. Any exception
 * escaping Run is logged and swallowed, so Main returns normally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TalraRex.Config;

using Container;
using Container.Services.Config;

namespace TalraRex
{
    using Utils;

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded COM apartment on the UI thread for dialogs and the
        /// clipboard.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                ProgramRunner runner = new ProgramRunner();
                runner.InitInfoRequired += (o, e) => // Configure program
                    {
                        e.Info.StaticData = new TalraRexStaticData(new TalraRexTexts());
                        // Lets the config system move a legacy AccessToken into the new props.
                        e.Info.ConfigConverter = new TalraRexConfigConverter();
                        // Config is built from TalraRexConfigProps so the saved AccessToken is part
                        // of the loaded settings.
                        e.Info.Config = ConfigCreator.CreateConfigProps(typeof(TalraRexConfigProps));
                        // Must follow the StaticData and Config assignments: it reads
                        // e.Info.Config and calls PrepareTemporaryDirectory on StaticData, both of
                        // which would still be null if set later.
                        e.Info.BackupController = new SlackBackupEngine(
                            new CustomBackupExceptionDetector(),
                            e.Info.Config,
                            e.Info.StaticData.PrepareTemporaryDirectory()
                        );
                        // Command-line arguments are passed on unchanged.
                        e.Info.Args = args;
                        e.Info.BalloonTitle = "TalraRex";
                        e.Info.BalloonStillRunningText = "TalraRex is still running!";
                        e.Info.AboutWebsiteCaption = "www.productsite.example";
                        e.Info.UpdateVersionLink = "https://www.productsite.example/products/slack-backup/";
                        e.Info.AboutWebsiteLink = "www.productsite.example";
                        e.Info.MainFormText = "TalraRex";
                        e.Info.CopyrightText = "TalraRex © Obladex";
                        e.Info.LicenseExpiredActionMessage = "Backup is not performed";
                        e.Info.BuyLink = "https://www.productsite.example/buy";
                        e.Info.ContactSupportLink = "https://www.productsite.example/support";
                        e.Info.GiveFeedbackLink = "https://www.productsite.example/feedback";
                        e.Info.DeployUrl = "https://www.productsite.example/deploy/slackbackup";
                        e.Info.AppId = "00000000-0000-0000-0000-000000000000";
                        e.Info.AppCode = 5;
                        e.Info.OnlineKBLink = "https://www.productsite.example/kb";
                        e.Info.BackupToCloudLink = "https://www.productsite.example/cloud";
                        // The main form opens at 440 by 270 pixels.
                        e.Info.SizeProperties = new SizeProperties()
                        {
                            MainFormSize = new Size(440, 270),
                            SettingsRatio = 1.0
                        };
                    };
                runner.Run();
            }
            catch (Exception ex)
            {
                // Message, stack trace and full text are written as three separate entries.
                Logger.Error("Main exception: {0}", ex.Message);
                Logger.Error("Main exception: {0}", ex.StackTrace);
                Logger.Error("Main exception: {0}", ex.ToString());
            }
        }
    }
}
