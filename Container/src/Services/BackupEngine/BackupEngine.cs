/*
 * Runs scheduled backups: a subclass writes each backup into a reference local folder and returns
 * file commands, and the engine replays them on every other configured destination.
 * StartBackupOperationsAsync sets the allowed flag and then stays in a once-per-second polling
 * loop until the token is cancelled, starting a backup whenever the status model's next-backup
 * time has passed. SetStatusModel must be called before starting, since the loop and each run read
 * and write statusModel. Results reach callers through internal events, and failures are
 * translated to a friendly message and retried one minute later.
 */
using Container.Models;
using Container.Models.Interfaces;
using Container.Services.BackupEngine.BackupDestinations;
using Container.Services.Config;
using Container.StatusControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace Container.Services.BackupEngine
{
    public abstract class BackupEngine : IBackupEngine
    {
        protected ISettingsModel settingsModel = null;
        protected StatusModel statusModel = null;

        /// <summary>
        /// Delay before the next attempt after a failed run; the catch block in RunBackupAsync adds
        /// it to the current time.
        /// </summary>
        private TimeSpan errorAttemptTimeSpan = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Keeps StartBackupOperationsAsync from entering a second polling loop; it is cleared when
        /// operations stop for a license reason.
        /// </summary>
        private bool isBackupOperationsAllowed = false;
        /// <summary>
        /// Reentrancy guard for RunBackupAsync: a call made while a run is under way logs and
        /// returns instead of overlapping it.
        /// </summary>
        private bool backupInProgress = false;

        private string temporaryDirectory = String.Empty;

        protected IConfigProps configProps = null;

        /// <summary>
        /// The only token source for the polling loop; cancelling it ends ProcessDataAsync at its
        /// next delay.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private BackupExceptionTranslator backupExceptionTranslator = null;


        public BackupEngine(BackupExceptionDetector customExceptionDetector, IConfigProps config, string temporaryDirectory)
        {
            this.configProps = config;
            this.temporaryDirectory = temporaryDirectory;
            this.backupExceptionTranslator = new BackupExceptionTranslator(customExceptionDetector);
        }

        public void SetSettingsModel(ISettingsModel model)
        {
            this.settingsModel = model;
        }

        public void SetStatusModel(StatusModel model)
        {
            this.statusModel = model;
        }

        /// <summary>
        /// The returned task completes only when the polling loop ends, so awaiting it waits for
        /// the whole life of backup operations, not just for startup.
        /// </summary>
        public async Task StartBackupOperationsAsync()
        {
            Logger.Trace("BackupController.StartBackupOperations begin");

            if (!this.isBackupOperationsAllowed)
            {
                this.isBackupOperationsAllowed = true;

                this.BackupSystemStarted?.Invoke(this, EventArgs.Empty);

                await ProcessDataAsync(this.cancellationTokenSource.Token);
            }
            else
            {
                Logger.Trace("BackupController.StartBackupOperations backup operations are already allowed");
            }

            Logger.Trace("BackupController.StartBackupOperations end");
        }

        /// <summary>
        /// The loop is cancelled only if operations were allowed, but the error, with reason as its
        /// friendly message, and the stopped event are raised in both cases.
        /// </summary>
        public void StopBackupOperationsDueInvalidLicense(string reason)
        {
            Logger.Trace("BackupController.StopBackupOperations begin");

            if (this.isBackupOperationsAllowed)
            {
                this.isBackupOperationsAllowed = false;

                if (this.cancellationTokenSource != null && !this.cancellationTokenSource.IsCancellationRequested)
                {
                    this.cancellationTokenSource.Cancel();
                }
            }
            else
            {
                Logger.Trace("BackupController.StopBackupOperations backup operations are already stopped");
            }

            RaiseError(reason);
            this.BackupSystemStopped?.Invoke(this, EventArgs.Empty);

            Logger.Trace("BackupController.StopBackupOperations end");
        }

        public async Task<int> GetTotalBackupDirectorySizeMbsAsync()
        {
            // -1 means no destination is configured; otherwise the first destination's used space
            // is reported in whole megabytes, rounded down.
            int totalBackupDirectoryUsedSpaceMbs = -1;

            var destination = this.configProps.BackupDestinations.FirstOrDefault();
            
            if (destination != null)
            {
                var totalBytes = await destination.GetBackupDesinationUsedSpaceBytesAsync();
                // Divided before the cast to int, so byte counts above int.MaxValue (about 2 GB)
                // don't overflow. Example: 5,242,880 bytes gives 5 MB.
                totalBackupDirectoryUsedSpaceMbs = (int)(totalBytes / (1024 * 1024));
            }

            return totalBackupDirectoryUsedSpaceMbs;
        }

        /// <summary>
        /// Set at the start of each run, before MakeBackupAsync, to the local folder that receives
        /// the subclass's backup output.
        /// </summary>
        protected LocalBackupDestination ReferenceLocalBackupDestination { get; private set; }

        /// <summary>
        /// One run ensures the reference folder exists and measures it, lets the subclass write the
        /// backup, pushes the resulting commands to the other destinations, then measures again and
        /// reports the growth. On success NextBackupAt moves one BackupPeriod past the start time.
        /// Any exception from the run is logged, translated and reported through ErrorOccured, and
        /// NextBackupAt moves one minute ahead; the exception is not rethrown.
        /// </summary>
        public async Task RunBackupAsync()
        {
            if (!this.backupInProgress)
            {
                this.backupInProgress = true;

                DateTime currentBackupStartedAt = DateTime.Now;

                DateTime nextBackupAt = DefaultDateTime.Value;

                try
                {
                    Logger.Trace("BackupControllerBase.RunBackupAsync backing up begin");

                    BackupStarted?.Invoke(this, EventArgs.Empty);

                    // Counted from the start, not the end, so the period runs from start to start:
                    // a run starting at 10:00 with a one-hour period schedules 11:00, however long
                    // it takes.
                    nextBackupAt = currentBackupStartedAt + configProps.BackupPeriod.Value;

                    if (configProps.BackupDestinations.Count > 0)
                    {
                        bool directoryCleanupAfterBackupIsNeeded = false;

                        // Uses the first Local destination, or a temporary one in the engine's
                        // temp directory that must be deleted after the run.
                        this.ReferenceLocalBackupDestination = GetReferenceLocalBackupDestination(out directoryCleanupAfterBackupIsNeeded);

                        if (!System.IO.Directory.Exists(this.ReferenceLocalBackupDestination.FullPath))
                        {
                            Logger.Trace("BackupControllerBase.RunBackupAsync: creating {0}", this.ReferenceLocalBackupDestination.FullPath);
                            System.IO.Directory.CreateDirectory(this.ReferenceLocalBackupDestination.FullPath);
                        }

                        long totalBytesBeforeBackup = await Utils.SizeUtils.GetDirectorySizeAsync(this.ReferenceLocalBackupDestination.FullPath);

                        DateTime startTime = DateTime.Now;

                        Logger.Trace("BackupEngine.RunBackupAsync: totalBytesBeforeBackup: {0} ({1})", totalBytesBeforeBackup, Utils.SizeUtils.SizeSuffix(totalBytesBeforeBackup));

                        var localDataSyncCommands = await MakeBackupAsync();

                        var localRemoteConvertedCommands = ConvertLocalDataSyncCommandsToRemote(this.ReferenceLocalBackupDestination.FullPath, localDataSyncCommands);
                        await Synchronize(localRemoteConvertedCommands, this.ReferenceLocalBackupDestination);
                        
                        long totalBytesAfterBackup = await SizeUtils.GetDirectorySizeAsync(this.ReferenceLocalBackupDestination.FullPath);
                        // Growth of the reference folder during this run: 500 MB before and 520 MB
                        // after reports 20 MB. It is negative if the folder shrank.
                        long bytesBackedOnTheLastRun = totalBytesAfterBackup - totalBytesBeforeBackup;

                        Logger.Trace("BackupControllerBase.RunBackupAsync: totalBytesAfterBackup: {0} ({1}); bytesBackedOnTheLastRun: {2} ({3})", totalBytesAfterBackup, Utils.SizeUtils.SizeSuffix(totalBytesAfterBackup), bytesBackedOnTheLastRun, Utils.SizeUtils.SizeSuffix(bytesBackedOnTheLastRun));

                        // The temporary folder is deleted only on success; an exception jumps to
                        // the catch block and leaves it in place.
                        if (directoryCleanupAfterBackupIsNeeded)
                        {
                            await DirectoryUtils.DeleteDirectoryNoThrowAsync(this.ReferenceLocalBackupDestination.FullPath);
                        }

                        Logger.Trace("BackupControllerBase.RunBackupAsync: execution time: " + (DateTime.Now - startTime).ToString(@"hh\:mm\:ss"));

                        // only reset status after everything is fine
                        this.statusModel.LastBackupAt = currentBackupStartedAt;
                        SetNextBackupAt(nextBackupAt);

                        BackupCompletedSuccessfully?.Invoke(this, new BackupCompletedSuccessfullyEventArgs(bytesBackedOnTheLastRun));
                        Logger.Trace("BackupControllerBase.RunBackupAsync backup completed successfully");
                    }
                    else
                    {
                        Logger.Error("BackupControllerBase.RunBackupAsync: no configured backup destinations");
                        // With no destinations the run still goes through the catch path, so the
                        // error is reported and a retry is scheduled a minute later.
                        throw new InvalidOperationException("No configured backup destinations.");
                    }
                }
                catch (Exception ex)
                {
                    // The handler has its own try so that a failing translator, error subscriber
                    // or status update cannot escape. If it fails before SetNextBackupAt,
                    // NextBackupAt stays in the past, and the polling loop retries on its next
                    // tick.
                    try
                    {
                        Logger.Error("BackupControllerBase.RunBackupAsync exception: {0}", ex.Message);
                        Logger.Error("BackupControllerBase.RunBackupAsync {0}", ex.StackTrace);
                        Logger.Error("BackupControllerBase.RunBackupAsync {0}", ex.ToString());

                        string friendlyErrorMessage = string.Empty;

                        // first, try to translate exception
                        if (this.backupExceptionTranslator.TryTranslate(ex, out friendlyErrorMessage))
                        {
                            RaiseError(friendlyErrorMessage);
                        }
                        else
                        {
                            RaiseError(ex.Message);
                        }

                        // then save its properties to the status
                        nextBackupAt = DateTime.Now + errorAttemptTimeSpan; // schedule next backup attempt
                        SetNextBackupAt(nextBackupAt);
                    }
                    catch (Exception exx)
                    {
                        Logger.Error("BackupControllerBase.RunBackupAsync exception in catch: {0}", exx.ToString());
                    }
                }

                // Reached after both success and a handled failure, so a later call can start a
                // new run.
                this.backupInProgress = false;
            }
            else
            {
                Logger.Trace("BackupControllerBase.RunBackupAsync backup in progress, so return");
            }
        }

        /// <summary>
        /// Applies every command in list order to each configured destination except the reference
        /// one, which already holds the files. Destinations are served one after another, and the
        /// first failing operation stops the rest and propagates to RunBackupAsync.
        /// </summary>
        private async Task Synchronize(List<RemoteDataSyncCommand> remoteDataSyncCommands, BackupDestination referenceLocalDestination)
        {
            Logger.Trace("BackupEngine.Synchronize begin");
            var startMark = DateTime.Now;

            Logger.Trace(@"BackupEngine.Synchronize: files to sync:");
            foreach (var rdsc in remoteDataSyncCommands)
            {
                Logger.Trace(@"BackupEngine.Synchronize: local:     {0}", rdsc.LocalFileName);
                Logger.Trace(@"BackupEngine.Synchronize: remote:    {0}", rdsc.RemoteRelativeFileName);
                Logger.Trace(@"BackupEngine.Synchronize: operation: {0}", rdsc.Operation);
            }

            foreach (BackupDestination destination in this.configProps.BackupDestinations)
            {
                Logger.Trace("BackupEngine.Synchronize: synchronizing {0}; type: {1}", destination.Name, destination.Type);

                // skip reference local destination
                if (destination != referenceLocalDestination)
                {
                    foreach (var rdsc in remoteDataSyncCommands)
                    {
                        await destination.PerformFileOperationAsync(rdsc.LocalFileName, rdsc.RemoteRelativeFileName, rdsc.Operation);
                    }
                }
                else
                {
                    Logger.Trace("BackupEngine.Synchronize: skip {0} since it is reference local destination", referenceLocalDestination.Name);
                }

                Logger.Trace("BackupEngine.Synchronize: synchronized {0}; type: {1}", destination.Name, destination.Type);
            }
            
            Logger.Trace("BackupEngine.Synchronize end; total execution time: {0}", DateTime.Now - startMark);
        }

        /// <summary>
        /// The local name keeps its case, so it still names the file; only the remote relative name,
        /// taken against the reference folder, is lower-cased.
        /// </summary>
        internal List<RemoteDataSyncCommand> ConvertLocalDataSyncCommandsToRemote(string localPath, List<LocalDataSyncCommand> localDataSyncCommands)
        {
            var converted = new List<RemoteDataSyncCommand>();
            foreach (var ldsc in localDataSyncCommands)
            {
                // Builds one remote command per local command, keeping order and operation.
                converted.Add(
                    new RemoteDataSyncCommand(
                        DirectoryUtils.NormalizePath(ldsc.LocalFileName),             // local filename
                        DirectoryUtils.GetRelativeFileName(localPath, ldsc.LocalFileName).ToLower(),  // remote relative file name
                        ldsc.Operation));
            }
            return converted;
        }

        /// <summary>
        /// Returns the first destination of type Local, or a new one with ID 0 on the engine's
        /// temporary directory. In the second case cleanupIsNeeded tells the caller to delete that
        /// folder after the run.
        /// </summary>
        private LocalBackupDestination GetReferenceLocalBackupDestination(out bool cleanupIsNeeded)
        {
            cleanupIsNeeded = false;

            var localBackupDestination = this.configProps.BackupDestinations.FirstOrDefault(d => (d.Type == BackupDestinationType.Local));

            if (localBackupDestination == null)
            {
                Logger.Trace("BackupEngine.GetLocalBackupDirectory: no local backup configured. Creating temporary local backup destination");

                localBackupDestination = new LocalBackupDestination(backupDestinationId: 0, path: temporaryDirectory, name: "Internal Backup Destination", enabled: true);
                cleanupIsNeeded = true;
            }

            Logger.Trace("BackupEngine.GetLocalBackupDirectory: localBackupDestination: {0}", (localBackupDestination as LocalBackupDestination).FullPath);
            return (localBackupDestination as LocalBackupDestination);
        }

        /// <summary>
        /// Task.Delay throws TaskCanceledException on cancellation, and that is the only way out of
        /// the loop. A backup started here is awaited in place, so the next check waits until the
        /// run finishes.
        /// </summary>
        async Task ProcessDataAsync(CancellationToken cancellationToken)
        {
            Logger.Trace("BackupControllerBase.ProcessDataAsync begin");

            while (true)
            {
                try
                {
                    if (this.statusModel.NextBackupAt < DateTime.Now)
                    {
                        await RunBackupAsync();
                    }

                    await Task.Delay(1000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            Logger.Trace("BackupControllerBase.ProcessDataAsync end");
        }

        void SetNextBackupAt(DateTime timestamp)
        {
            this.statusModel.NextBackupAt = timestamp;
            Logger.Trace("BackupControllerBase.SetNextBackupAt set next backup at: {0}", timestamp);
        }

        /// <summary>
        /// With no subscriber only a missing-handler warning is logged, and the friendly message
        /// itself is dropped.
        /// </summary>
        void RaiseError(string friendlyMessage)
        {
            if (this.ErrorOccured != null)
            {
                this.ErrorOccured(this, new ErrorEventArgs2() { FriendlyMessage = friendlyMessage });
            }
            else
            {
                Logger.Error(@"BackupControllerBase.RaiseError warning: handler is null.");
            }
        }

        /// <summary>
        /// Returned commands must have local file names under ReferenceLocalBackupDestination,
        /// because they are made relative to that folder before syncing.
        /// </summary>
        protected abstract Task<List<LocalDataSyncCommand>> MakeBackupAsync();

        internal event EventHandler BackupSystemStarted;
        internal event EventHandler BackupSystemStopped;
        internal event EventHandler BackupStarted;
        internal event EventHandler<BackupCompletedSuccessfullyEventArgs> BackupCompletedSuccessfully;
        internal event EventHandler<ErrorEventArgs2> ErrorOccured;
    }
}
