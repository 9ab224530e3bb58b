/*
 * Backs up a Slack workspace to a local zip file. It first gets an OAuth access token, reusing the
 * one in the config when TestAuth accepts it and otherwise running a browser sign-in that a local
 * HTTP listener catches. It then writes the users, the channels and each channel's message history
 * as JSON into a timestamped export directory, zips that directory, deletes it and returns one
 * create command for the zip. Every SlackAPI call takes a callback, so each wrapper runs on a
 * Task.Run worker and blocks on an AutoResetEvent that the callback sets in finally. The wrapper
 * then rethrows any exception the callback captured. No wait lasts longer than criticalWaitTime.
 */
using Container;
using Container.Services.BackupEngine;
using Container.Services.BackupEngine.BackupDestinations;
using SlackAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace TalraRex
{
    using Container.Services.Config;
    using Newtonsoft.Json;

    /// <summary>
    /// Overrides MakeBackupAsync from BackupEngine and reads ReferenceLocalBackupDestination and
    /// configProps from the base class. configProps must be a TalraRexConfigProps, or the cast in
    /// GetAccessTokenAsync throws InvalidCastException.
    /// </summary>
    class SlackBackupEngine : BackupEngine
    {
        /// <summary>
        /// OAuth client credentials. The id goes into the authorize URI, and both values go into
        /// the token exchange in ReauthAsync.
        /// </summary>
        private string clientId = "YOUR_CLIENT_ID";
        private string clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// File names written at the root of the export directory, beside the per-channel folders.
        /// </summary>
        private string usersJsonFile = "users.json";
        private string channelsJsonFile = "channels.json";
        /// <summary>
        /// Upper bound for every wait on a SlackAPI callback. When it passes, the waiting wrapper
        /// throws InvalidOperationException instead of going on with partial data.
        /// </summary>
        private TimeSpan criticalWaitTime = TimeSpan.FromSeconds(120);

        public SlackBackupEngine(BackupExceptionDetector customExceptionDetector, IConfigProps config, string tempDirectory) : base(customExceptionDetector, config, tempDirectory)
        {
        }

        /// <summary>
        /// Runs the backup as a strict sequence, because each step needs the one before it. The
        /// token builds the client, the team name names the export directory, and the channel list
        /// drives the message download. The result holds one Create command for the zip. An
        /// exception at any step propagates, and no zip command is returned.
        /// </summary>
        protected override async Task<List<LocalDataSyncCommand>> MakeBackupAsync()
        {
            Logger.Trace("BackupController.MakeBackupAsync: begin");

            List<LocalDataSyncCommand> result = new List<LocalDataSyncCommand>();

            // Can trigger the interactive browser flow, so this call may block for a long time
            // before any data is fetched.
            string accessToken = await GetAccessTokenAsync();

            SlackClient client = new SlackClient(accessToken);

            string teamName = await GetTeamNameAsync(client);
            Logger.Trace("BackupController.MakeBackupAsync: teamName: {0}", teamName);

            // The export directory is created under the reference local destination, and the zip
            // is placed beside it.
            string backupDirectory = this.ReferenceLocalBackupDestination.FullPath;
            string exportDirectory = this.PrepareExportDirectory(backupDirectory, teamName);

            await DownloadUsersAsync(client, exportDirectory);

            List<Channel> channels = await DownloadChannelsAsync(client, exportDirectory);
            Logger.Trace("BackupController.MakeBackupAsync: got {0} channels", channels.Count);

            await DownloadMessagesAsync(client, channels, exportDirectory);

            Logger.Trace("BackupController.MakeBackupAsync: zipping {0}", exportDirectory);
            // The zip is a sibling of the export directory, with the same path plus ".zip".
            string zipFileName = exportDirectory + ".zip";
            // A zip of the same name exists only when the same team was exported within the same
            // second. Deleting it makes the archive start from nothing instead of meeting a
            // leftover file.
            if (File.Exists(zipFileName))
            {
                Logger.Trace("BackupController.MakeBackupAsync: zip file already exists, delete it.");
                File.Delete(zipFileName);
            }

            // Zipping and reading the file size are synchronous IO, so they run on a worker. The
            // command is added only after CreateZipFromDirectory returns, so a failed zip adds
            // nothing.
            await Task.Run(() =>
            {
                Archiver.CreateZipFromDirectory(exportDirectory, zipFileName);
                Logger.Trace("BackupController.MakeBackupAsync: zipped");
                string fileSizeStr = SizeUtils.SizeSuffix(new FileInfo(zipFileName).Length);
                Logger.Trace("BackupController.MakeBackupAsync: zip file size is {0}", fileSizeStr);
                result.Add(new LocalDataSyncCommand(zipFileName, DataSyncFileOperation.Create));
            });

            Logger.Trace("BackupController.MakeBackupAsync: delete {0} directory", exportDirectory);
            // A failed cleanup is only logged. The zip command is still returned.
            await DeleteDirectoryNoThrowAsync(exportDirectory);

            return result;
        }

        /// <summary>
        /// Deletes the tree recursively on a worker and logs any exception instead of throwing. A
        /// file that can't be removed therefore never fails a backup whose zip already exists.
        /// </summary>
        private async Task DeleteDirectoryNoThrowAsync(string directory)
        {
            await Task.Run(() =>
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    Logger.Warn("BackupController.DeleteNoThrow: can't delete directory: {0}", directory);
                    Logger.Warn("BackupController.DeleteNoThrow: {0}", e.ToString());
                }
            });
        }

        /// <summary>
        /// Pages through one channel's history synchronously and returns every message in the order
        /// received. Each response's last message timestamp becomes the latest bound of the next
        /// request, and the loop repeats while the response reports has_more. A not-ok page or a
        /// timeout throws, and the pages gathered so far are discarded.
        /// </summary>
        private List<Message> DownloadAllMessages(SlackClient client, Channel channel)
        {
            Logger.Trace("BackupController.DownloadAllMessages begin");

            Logger.Trace("BackupController.DownloadAllMessages: channel name: {0}", channel.name);

            List<Message> messages = new List<Message>();

            bool hasMoreMessages = false;

            // Null on the first request, so that request is sent without a latest bound. Later
            // requests pass the timestamp taken from the previous page.
            DateTime? latest = null;
            do
            {
                // A new event for each page, so a signal from an earlier page can't release this
                // page's wait.
                AutoResetEvent evnt = new AutoResetEvent(false);
                Exception exception = null;

                Logger.Trace("BackupController.DownloadAllMessages: doing channel history request");
                client.GetChannelHistory((channelMessageHistory) =>
                {
                    try
                    {
                        if (channelMessageHistory.ok)
                        {
                            Logger.Trace("BackupController.DownloadAllMessages: extracted messages count: {0}", channelMessageHistory.messages.Length);
                            // Stays null for an empty page, and in that case latest keeps its
                            // previous value.
                            DateTime? latestMessageTimeStamp = null;

                            messages.AddRange(channelMessageHistory.messages);
                            Logger.Trace("BackupController.DownloadAllMessages: total messages: {0}", messages.Count);

                            if (channelMessageHistory.messages.Length > 0)
                            {
                                // For example, for a page of 100 messages, the 100th message's ts
                                // becomes the bound of the next request.
                                latestMessageTimeStamp = channelMessageHistory.messages.Last().ts;
                            }

                            hasMoreMessages = channelMessageHistory.has_more;
                            Logger.Trace("BackupController.DownloadAllMessages: hasMoreMessages: {0}", hasMoreMessages);
                            if (hasMoreMessages)
                            {
                                if (latestMessageTimeStamp != null)
                                {
                                    Logger.Trace("BackupController.DownloadAllMessages: latest: {0}", latestMessageTimeStamp);
                                    latest = latestMessageTimeStamp;
                                }
                                else
                                {
                                    Logger.Error("BackupController.DownloadAllMessages: latestMessageTimeStamp is null");
                                }
                            }
                        }
                        else
                        {
                            Logger.Error("BackupController.DownloadAllMessages: response is not ok: {0}", ObjectDumper.WriteToString(channelMessageHistory));
                            throw new InvalidOperationException("BackupController.DownloadAllMessages: can't get channels");
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is stored instead of being left to escape the callback, so
                        // it surfaces from this method after the wait.
                        exception = e;
                    }
                    finally
                    {
                        // Set in finally so the waiting thread wakes even when the handler throws.
                        // Otherwise it would sit out the whole criticalWaitTime and report a
                        // missing callback instead of the real error.
                        evnt.Set();
                    }
                }, channel, latest);

                Logger.Trace("BackupController.DownloadAllMessages: waiting for response");
                // WaitOne returns false only when criticalWaitTime passes without the callback
                // setting the event.
                if (!evnt.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.DownloadAllMessages: don't get callback from Slack API.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }

                // Checked only after the wait, because the callback assigns exception before it
                // calls Set.
                if (exception != null)
                {
                    Logger.Trace("BackupController.DownloadAllMessages: exception");
                    throw exception;
                }

                Logger.Trace("BackupController.DownloadAllMessages: no errors");
            }
            while (hasMoreMessages);

            Logger.Trace("BackupController.DownloadAllMessages end; total messages: {0}", messages.Count);

            return messages;
        }

        /// <summary>
        /// For each channel, creates a folder named after the channel, downloads its full history
        /// and writes one indented JSON file per calendar day of the message timestamps. All
        /// channels are handled one after another on a single worker, in the order of the list from
        /// DownloadChannelsAsync. The first failing channel stops the loop, and the channels
        /// written before it stay on disk.
        /// </summary>
        private async Task DownloadMessagesAsync(SlackClient client, List<Channel> channels, string exportDirectory)
        {
            Logger.Trace("BackupController.DownloadMessagesAsync: begin");

            // Used only for the elapsed-time log at the end.
            DateTime startTimestamp = DateTime.Now;

            await Task.Run(() =>
            {
                foreach (Channel channel in channels)
                {
                    string channelDirectoryPath = Path.Combine(exportDirectory, channel.name);
                    Logger.Trace("BackupController.DownloadMessagesAsync: channelDirectoryPath: {0}", channelDirectoryPath);
                    // CreateDirectory does nothing when the folder exists. A channel with no
                    // messages still gets an empty folder but no day files.
                    Directory.CreateDirectory(channelDirectoryPath);

                    List<Message> messages = DownloadAllMessages(client, channel);
                    // Reverses the received order before grouping, so each day's list keeps the
                    // reversed sequence.
                    messages.Reverse();

                    // Keys are the day file names. The dictionary groups messages by day while
                    // keeping their order within each day.
                    Dictionary<string, List<Message>> calendar = new Dictionary<string, List<Message>>();
                    foreach (Message message in messages)
                    {
                        DateTime date = message.ts;
                        // The year is written unpadded, and month and day are zero-padded with D2.
                        // A message in month 3, day 7 therefore lands in "<year>-03-07.json". The
                        // fields are read from ts as returned, with no time-zone conversion here.
                        string key = string.Format("{0}-{1}-{2}.json", date.Year, date.Month.ToString("D2"), date.Day.ToString("D2"));
                        if (!calendar.ContainsKey(key))
                        {
                            calendar.Add(key, new List<Message>());
                        }

                        calendar[key].Add(message);
                    }

                    Logger.Trace("BackupController.DownloadMessagesAsync: days: {0}", calendar.Keys.Count);

                    foreach (string key in calendar.Keys)
                    {
                        string filePath = Path.Combine(channelDirectoryPath, key);
                        // false means overwrite, so an existing file with the same day name is
                        // replaced, not appended to.
                        using (StreamWriter fileWriter = new StreamWriter(filePath, false))
                        {
                            string str = JsonConvert.SerializeObject(calendar[key], Formatting.Indented);
                            fileWriter.WriteLine(str);
                        }
                    }
                }
            });

            // The hh, mm and ss parts of the elapsed TimeSpan. For example, 90 seconds logs as
            // "00:01:30".
            Logger.Trace("BackupController.DownloadMessagesAsync end; total execution time: " + (DateTime.Now - startTimestamp).ToString("hh\\:mm\\:ss"));
        }

        /// <summary>
        /// Fetches the channel list once, writes the raw array to channels.json and returns it as a
        /// List for the message download. A not-ok response or a timeout throws, so no messages are
        /// fetched without a channel list.
        /// </summary>
        private async Task<List<Channel>> DownloadChannelsAsync(SlackClient client, string exportDirectory)
        {
            return await Task.Run(() =>
            {
                List<Channel> channels = new List<Channel>();
                AutoResetEvent evnt = new AutoResetEvent(false);
                Exception exception = null;

                client.GetChannelList((channelListResponse) =>
                {
                    try
                    {
                        if (channelListResponse.ok)
                        {
                            // Assigned inside the callback and read only after the wait below
                            // succeeds. On failure, the empty list created above is never
                            // returned, because the method throws first.
                            channels = channelListResponse.channels.ToList();
                            string str = JsonConvert.SerializeObject(channelListResponse.channels, Formatting.Indented, new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                            string channelsPath = Path.Combine(exportDirectory, this.channelsJsonFile);
                            using (StreamWriter fileWriter = new StreamWriter(channelsPath))
                            {
                                fileWriter.WriteLine(str);
                            }

                            string fileSizeStr = SizeUtils.SizeSuffix(new FileInfo(channelsPath).Length);
                            Logger.Trace("BackupController.DownloadChannelsAsync: file size is {0}", fileSizeStr);
                        }
                        else
                        {
                            Logger.Error("BackupController.DownloadChannelsAsync: response is not ok: {0}", ObjectDumper.WriteToString(channelListResponse));
                            throw new InvalidOperationException("BackupController.DownloadChannelsAsync: can't get channels");
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    finally
                    {
                        evnt.Set();
                    }
                }, false);

                if (!evnt.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.DownloadChannelsAsync: don't get callback from Slack API.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }
                
                if (exception != null)
                {
                    throw exception;
                }

                return channels;
            });
        }

        /// <summary>
        /// Writes the workspace member list to users.json in the export directory. A not-ok
        /// response or a timeout throws, which stops the backup before channels are fetched.
        /// </summary>
        private async Task DownloadUsersAsync(SlackClient client, string exportDirectory)
        {
            Logger.Trace("BackupController.DownloadUsersAsync: begin");

            await Task.Run(() =>
            {
                AutoResetEvent evnt = new AutoResetEvent(false);
                Exception exception = null;

                client.GetUserList((userListResponse) =>
                {
                    try
                    {
                        if (userListResponse.ok)
                        {
                            // A null members array changes only the log line. The file is still
                            // written.
                            if (userListResponse.members != null)
                            {
                                Logger.Trace("BackupController.DownloadUsersAsync: downloaded {0} users", userListResponse.members.Length);
                            }
                            else
                            {
                                Logger.Trace("BackupController.DownloadUsersAsync: downloaded 0 users");
                            }
                            
                            // When members is null, the serializer writes the literal "null", so
                            // users.json always exists after an ok response.
                            string str = JsonConvert.SerializeObject(userListResponse.members, Formatting.Indented, new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                            string usersPath = Path.Combine(exportDirectory, this.usersJsonFile);
                            using (StreamWriter fileWriter = new StreamWriter(usersPath))
                            {
                                fileWriter.WriteLine(str);
                            }

                            string fileSizeStr = SizeUtils.SizeSuffix(new FileInfo(usersPath).Length);
                            Logger.Trace("BackupController.DownloadUsersAsync: file size is {0}", fileSizeStr);
                        }
                        else
                        {
                            Logger.Error("BackupController.DownloadUsers: response is not ok: {0}", ObjectDumper.WriteToString(userListResponse));
                            throw new InvalidOperationException("DownloadUsersAsync.DownloadUsers: can't get users");
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    finally
                    {
                        evnt.Set();
                    }
                });

                if (!evnt.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.DownloadUsers: don't get callback from Slack API.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }

                if (exception != null)
                {
                    throw exception;
                }
            });

            Logger.Trace("BackupController.DownloadUsersAsync: end");
        }

        /// <summary>
        /// Builds the name "&lt;team&gt;_&lt;timestamp&gt;" and replaces each invalid file-name
        /// character with '_'. For example, a team name containing '/' gets '_' in its place. The
        /// name is combined under the destination, and the directory is recreated empty. MMMM gives
        /// the full month name in the current culture, so the folder name depends on the machine's
        /// locale.
        /// </summary>
        private string PrepareExportDirectory(string backupDestination, string teamName)
        {
            DateTime now = DateTime.Now;
            string backupName = string.Format("{0}_{1}", teamName, now.ToString("yyyy_MMMM_dd-HH_mm_ss"));
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                backupName = backupName.Replace(invalidChar, '_');
            }

            string fullExportDirectoryName = Path.Combine(backupDestination, backupName);
            Logger.Trace("BackupController.PrepareExportDirectory: fullExportDirectoryName: {0}", fullExportDirectoryName);
            // A folder of this name exists only for the same team within the same second. It is
            // removed so stale files are not zipped along with the new export.
            if (Directory.Exists(fullExportDirectoryName))
            {
                Directory.Delete(fullExportDirectoryName, true);
            }

            Directory.CreateDirectory(fullExportDirectoryName);

            return fullExportDirectoryName;
        }

        /// <summary>
        /// Calls TestAuth with the backup token and returns the response's team field, which names
        /// the export directory. A not-ok response throws instead of returning an empty name.
        /// </summary>
        private async Task<string> GetTeamNameAsync(SlackClient client)
        {
            Logger.Trace("BackupController.GetTeamNameAsync: begin;");

            string teamName = await Task.Run(() =>
            {
                string result = string.Empty;
                AutoResetEvent evnt = new AutoResetEvent(false);
                Exception exception = null;

                client.TestAuth((authTestResponse) =>
                {
                    try
                    {
                        if (authTestResponse.ok)
                        {
                            result = authTestResponse.team;
                        }
                        else
                        {
                            Logger.Error("BackupController.GetTeamNameAsync: response is not ok: {0}", ObjectDumper.WriteToString(authTestResponse));
                            throw new InvalidOperationException("BackupController.GetTeamNameAsync: can't get team name");
                        }
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    finally
                    {
                        evnt.Set();
                    }
                });

                if (!evnt.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.GetTeamNameAsync: don't get callback from Slack API.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }

                if (exception != null)
                {
                    throw exception;
                }

                return result;
            });

            Logger.Trace("BackupController.GetTeamNameAsync: end");

            return teamName;
        }

        /// <summary>
        /// Prefers the token stored in the config. If it is present, IsReauthNeededAsync checks it;
        /// if not, the browser flow runs. A non-empty result is written back to
        /// specificConfig.AccessToken. An empty result, from a not-ok token exchange, leaves the
        /// config unchanged and is returned as it is.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            string accessToken = string.Empty;

            bool reauthorize = false;

            // Throws InvalidCastException if configProps is any other config type.
            var specificConfig = (TalraRex.Config.TalraRexConfigProps)this.configProps;

            if (!string.IsNullOrEmpty(specificConfig.AccessToken))
            {
                accessToken = specificConfig.AccessToken;
            }

            if (!string.IsNullOrEmpty(accessToken))
            {
                Logger.Trace("BackupController.GetAccessTokenAsync: extracted access token from config, will check if it is expired.");
                SlackClient slackClient = new SlackClient(accessToken);
                // Only a TestAuth response that is not ok sets reauthorize. A timeout or a handler
                // exception throws from here instead.
                reauthorize = await IsReauthNeededAsync(slackClient);
            }
            else
            {
                Logger.Trace("BackupController.GetAccessTokenAsync: no saved access token, will authorize.");
                reauthorize = true;
            }

            if (reauthorize)
            {
                accessToken = await ReauthAsync();
            }

            if (!string.IsNullOrEmpty(accessToken))
            {
                Logger.Trace("BackupController.GetAccessTokenAsync: got accessToken successfully");
                specificConfig.AccessToken = accessToken;
            }

            return accessToken;
        }

        /// <summary>
        /// Returns true only when TestAuth answers not ok, whatever the reason. A timeout or an
        /// exception in the handler throws instead of returning true, so an unreachable service
        /// doesn't start the browser flow.
        /// </summary>
        private async Task<bool> IsReauthNeededAsync(SlackClient slackClient)
        {
            Logger.Trace("BackupController.IsReauthNeededAsync: begin");

            bool result = await Task.Run(() =>
            {
                bool reauthIsNeeded = false;
                // Set from the callback's finally, so this wait ends as soon as the response has
                // been handled, whether the handler succeeded or threw.
                AutoResetEvent testAuthStopWaitHandle = new AutoResetEvent(false);
                Exception exception = null;

                slackClient.TestAuth((authTestResponse) =>
                {
                    try
                    {
                        Logger.Trace("BackupController.IsReauthNeededAsync: authTestResponse: {0}", ObjectDumper.WriteToString(authTestResponse));
                        if (!authTestResponse.ok)
                        {
                            Logger.Trace("BackupController.IsReauthNeededAsync: will reauthorize");
                            reauthIsNeeded = true;
                        }
                        else
                        {
                            Logger.Trace("BackupController.IsReauthNeededAsync: token is ok");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("BackupController.IsReauthNeededAsync: {0}", e.ToString());
                        exception = e;
                    }
                    finally
                    {
                        testAuthStopWaitHandle.Set();
                    }
                });

                if (!testAuthStopWaitHandle.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.IsReauthNeededAsync: can't finish auth test. Probably can't access slack.com.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }

                if (exception != null)
                {
                    throw exception;
                }

                return reauthIsNeeded;
            });

            Logger.Trace("BackupController.IsReauthNeededAsync: end; result: {0}", result);

            return result;
        }

        /// <summary>
        /// Runs the browser flow to get an authorization code, then exchanges it for a token using
        /// the client id, the secret and the same redirect URL. A not-ok response is logged and
        /// yields an empty string instead of an exception. Only a timeout or a handler exception
        /// throws.
        /// </summary>
        private async Task<string> ReauthAsync()
        {
            Logger.Trace("BackupController.ReauthAsync begin");

            AuthInfo authInfo = await GetAuthInfoAsync();

            Logger.Trace("BackupController.ReauthAsync: asking slack for access token");
            string result = await Task.Run(() =>
            {
                string res = string.Empty;
                AutoResetEvent accessTokenStopWaitHandle = new AutoResetEvent(false);
                Exception exception = null;

                // GetAccessToken is called statically because no token, and so no client instance,
                // exists yet.
                SlackClient.GetAccessToken((accessTokenResponse) =>
                {
                    try
                    {
                        Logger.Trace("BackupController.ReauthAsync: got accessTokenResponse");

                        if (!accessTokenResponse.ok)
                        {
                            Logger.Error("BackupController.ReauthAsync: got notok accessTokenResponse: {0}", ObjectDumper.WriteToString(accessTokenResponse));
                        }
                        else
                        {
                            res = accessTokenResponse.access_token;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("BackupController.ReauthAsync: {0}", e.ToString());
                        exception = e;
                    }
                    finally
                    {
                        accessTokenStopWaitHandle.Set();
                    }
                }, this.clientId, this.clientSecret, authInfo.SlackRedirectUrl, authInfo.Code);

                if (!accessTokenStopWaitHandle.WaitOne(this.criticalWaitTime))
                {
                    string message = "BackupController.ReauthAsync: can't finish getting access token. Probably can't access slack.com.";
                    Logger.Error(message);
                    throw new InvalidOperationException(message);
                }

                if (exception != null)
                {
                    throw exception;
                }

                return res;
            });

            Logger.Trace("BackupController.ReauthAsync end");

            return result;
        }

        /// <summary>
        /// Opens the user's browser on the Slack authorize URI and waits on a localhost listener
        /// for the redirect that carries the code. Returns the redirect URL together with the code.
        /// It throws NoBrowserInputException when a wait passes with no request, and
        /// InvalidOperationException when the context task ends in any state other than
        /// RanToCompletion.
        /// </summary>
        private async Task<AuthInfo> GetAuthInfoAsync()
        {
            string code = string.Empty;
            string slackRedirectUrl = string.Empty;

            using (HttpListener httpListener = this.CreateNewHttpListener())
            {
                if (httpListener != null)
                {
                    Logger.Trace("BackupController.GetAuthInfoAsync: created http listener");
                    // The listener has exactly one prefix, the localhost address with its random
                    // port. Appending "oauth" gives the redirect URL that the authorize request
                    // and the token exchange both use.
                    string redirectUrl = httpListener.Prefixes.ElementAt(0);
                    Logger.Trace("BackupController.GetAuthInfoAsync: redirect url: {0}", redirectUrl);

                    slackRedirectUrl = string.Format("{0}oauth", redirectUrl);
                    Logger.Trace("BackupController.GetAuthInfoAsync: slack redirect url: {0}", slackRedirectUrl);

                    // Requests read access to channel history, the channel list, users and user
                    // email addresses.
                    Uri slackAuthUri = SlackClient.GetAuthorizeUri2(this.clientId, "channels:history, channels:read, users:read, users:read.email", slackRedirectUrl, "aaabbbccc", string.Empty);

                    string authUri = slackAuthUri.AbsoluteUri;
                    Logger.Trace("BackupController.GetAuthInfoAsync: authUri: {0}", authUri);

                    Logger.Trace("BackupController.GetAuthInfoAsync: opening web browser");
                    // Opens the browser once. The loop below never reopens it, however many
                    // requests arrive without a code.
                    WebLinksOpener.OpenLink(authUri);
                    Logger.Trace("BackupController.GetAuthInfoAsync: web browser has been opened");

                    // 1,200,000 ms is 20 minutes. The delay restarts on each iteration, so every
                    // request without a code grants another full 20 minutes.
                    int msecsToWaitBetweenBrowserLaunches = 1200000;
                    bool gotCode = false;
                    do
                    {
                        // A new GetContextAsync on each iteration, because each context serves
                        // exactly one incoming request.
                        Task<HttpListenerContext> getContextTask = httpListener.GetContextAsync();
                        Logger.Trace("BackupController.GetAuthInfoAsync: wait for user input in browser for {0} msecs", msecsToWaitBetweenBrowserLaunches);
                        // WhenAny returns whichever task finishes first. Comparing it with
                        // getContextTask tells a request apart from a timeout.
                        Task whenAny = await Task.WhenAny(getContextTask, Task.Delay(msecsToWaitBetweenBrowserLaunches));
                        if (whenAny == getContextTask)
                        {
                            // A completed context task can still be faulted or canceled, and those
                            // states throw below.
                            if (getContextTask.Status == TaskStatus.RanToCompletion)
                            {
                                HttpListenerRequest request = getContextTask.Result.Request;

                                Logger.Trace("BackupController.GetAuthInfoAsync: request: {0}", PrintHttpListenerRequest(request));
                                // The indexer returns null when the parameter is absent, and
                                // IsNullOrEmpty treats null and "" the same way.
                                code = request.QueryString["code"];

                                if (!string.IsNullOrEmpty(code))
                                {
                                    Logger.Trace("BackupController.GetAuthInfoAsync: got code");
                                    gotCode = true;

                                    HttpListenerResponse response = getContextTask.Result.Response;
                                    Logger.Trace("BackupController.GetAuthInfoAsync: send thank you message to web page");
                                    string responseString = "<HTML><BODY>Thank you. You may now close this web page.</BODY></HTML>";
                                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                                    // The body length is known up front, so ContentLength64 is set
                                    // before writing.
                                    response.ContentLength64 = buffer.Length;
                                    using (Stream output = response.OutputStream)
                                    {
                                        await output.WriteAsync(buffer, 0, buffer.Length);
                                        output.Close();
                                    }
                                    // Leaves five seconds between sending the page and stopping
                                    // the listener. Stop and the using block then release the
                                    // port.
                                    await Task.Delay(5000);

                                    Logger.Trace("BackupController.GetAuthInfoAsync: stop http listener");
                                    httpListener.Stop();
                                }
                                else
                                {
                                    Logger.Trace("BackupController.GetAuthInfoAsync: can't find code in the request");
                                    // Closes the response so that request finishes. The loop then
                                    // waits for the next request.
                                    getContextTask.Result.Response.Close();
                                }
                            }
                            else
                            {
                                string message = string.Format("BackupController.GetAuthInfoAsync: getContextTask status is {0}", getContextTask.Status.ToString());
                                Logger.Error(message);
                                throw new InvalidOperationException(message);
                            }
                        }
                        else
                        {
                            string message = "BackupController.GetAuthInfoAsync: no user input in browser";
                            Logger.Error(message);
                            throw new NoBrowserInputException(message);
                        }
                    }
                    while (!gotCode);
                }
                else
                {
                    string errorMessage = "BackupController.GetAuthInfoAsync: can't create http listener. Probably all ports are busy.";
                    Logger.Error(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }
            }

            return new AuthInfo(slackRedirectUrl, code);
        }

        /// <summary>
        /// Builds a multi-line log dump with one "Name: value" line per request property. Headers
        /// and query-string entries are logged by index, values only. If any read throws, the error
        /// is logged and the text built so far is returned, so logging never interrupts the sign-in
        /// flow.
        /// </summary>
        private string PrintHttpListenerRequest(HttpListenerRequest request)
        {
            string result = string.Empty;

            try
            {
                result += Environment.NewLine;
                foreach (string type in request.AcceptTypes)
                {
                    result += string.Format("AcceptType: {0}" + Environment.NewLine, type);
                }

                result += string.Format("ContentEncoding: {0}" + Environment.NewLine, request.ContentEncoding.EncodingName);
                result += string.Format("ContentLength64: {0}" + Environment.NewLine, request.ContentLength64);
                result += string.Format("ContentType: {0}" + Environment.NewLine, request.ContentType);
                result += string.Format("HasEntityBody: {0}" + Environment.NewLine, request.HasEntityBody);

                for (int i = 0; i < request.Headers.Count; i++)
                {
                    result += string.Format("Header: {0}" + Environment.NewLine, request.Headers[i]);
                }

                result += string.Format("HttpMethod: {0}" + Environment.NewLine, request.HttpMethod);
                result += string.Format("IsAuthenticated: {0}" + Environment.NewLine, request.IsAuthenticated);
                result += string.Format("IsLocal: {0}" + Environment.NewLine, request.IsLocal);
                result += string.Format("IsSecureConnection: {0}" + Environment.NewLine, request.IsSecureConnection);
                result += string.Format("IsWebSocketRequest: {0}" + Environment.NewLine, request.IsWebSocketRequest);
                result += string.Format("LocalEndPoint.Address: {0}" + Environment.NewLine, request.LocalEndPoint.Address.ToString());
                result += string.Format("LocalEndPoint.Port: {0}" + Environment.NewLine, request.LocalEndPoint.Port);
                result += string.Format("ProtocolVersion: {0}" + Environment.NewLine, request.ProtocolVersion.ToString());
                if (request.QueryString != null)
                {
                    for (int i = 0; i < request.QueryString.Keys.Count; i++)
                    {
                        result += string.Format("QueryString: {0}" + Environment.NewLine, request.QueryString[i]);
                    }
                }

                result += string.Format("RawUrl: {0}" + Environment.NewLine, request.RawUrl);
                result += string.Format("RemoteEndPoint.Address: {0}" + Environment.NewLine, request.RemoteEndPoint.Address.ToString());
                result += string.Format("RemoteEndPoint.Port: {0}" + Environment.NewLine, request.RemoteEndPoint.Port.ToString());
                result += string.Format("Url: {0}" + Environment.NewLine, request.Url.ToString());
                result += string.Format("UrlReferrer: {0}" + Environment.NewLine, request.UrlReferrer);
                result += string.Format("UserAgent: {0}" + Environment.NewLine, request.UserAgent);
                result += string.Format("UserHostAddress: {0}" + Environment.NewLine, request.UserHostAddress);
                result += string.Format("UserHostName: {0}" + Environment.NewLine, request.UserHostName);
                if (request.UserLanguages != null)
                {
                    // Count() is the LINQ extension on the array, and it gives the same bound as
                    // its Length.
                    for (int i = 0; i < request.UserLanguages.Count(); i++)
                    {
                        result += string.Format("UserLanguages: {0}" + Environment.NewLine, request.UserLanguages[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("BackupController.PrintHttpListenerRequest: exception: {0}", e.ToString());
            }

            return result;
        }

        private HttpListener CreateNewHttpListener()
        {
            List<int> usedPorts = new List<int>();

            Random rnd = new Random();

            HttpListener httpListener = null;

            int port = -1;
            while (true)
            {
                httpListener = new HttpListener();
                // Random.Next's upper bound is exclusive, so ports range from 49152 through 51299,
                // inside the dynamic/private port range.
                port = rnd.Next(49152, 51300);
                if (usedPorts.Contains(port))
                {
                    continue;
                }

                httpListener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
                try
                {
                    httpListener.Start();
                }
                catch
                {
                    // Closes the listener that failed to start before the next iteration creates a
                    // fresh one.
                    httpListener.Close();
                    continue;
                }

                usedPorts.Add(port);
                break;
            }

            return httpListener;
        }

        /// <summary>
        /// Immutable pair carried from GetAuthInfoAsync to ReauthAsync. The redirect URL is sent
        /// again in the token exchange, and OAuth 2.0 requires it to match the one used in the
        /// authorize request.
        /// </summary>
        private class AuthInfo
        {
            public AuthInfo(string slackRedirectUrl, string code)
            {
                this.SlackRedirectUrl = slackRedirectUrl;
                this.Code = code;
            }

            public string SlackRedirectUrl { get; private set; }

            public string Code { get; private set; }
        }
    }
}
