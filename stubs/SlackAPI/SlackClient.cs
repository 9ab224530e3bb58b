// Stand-in for the SlackAPI client package and for Slack's Web API and sign-in, which can't be had
// here: every call answers at once from the workspace JSON file named by the environment variable
// SLACK_WORKSPACE (team, token, code, users, channels, and history: channel id to messages). A call
// made with another token than the workspace's answers not ok. Only the members TalraRex calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SlackAPI
{
    public class SlackClient
    {
        private const int historyPageSize = 100;

        private string token;

        public SlackClient(string token)
        {
            this.token = token;
        }

        public void TestAuth(Action<AuthTestResponse> callback)
        {
            AuthTestResponse response = new AuthTestResponse();
            Workspace workspace = this.Authorize(response);
            if (workspace != null)
            {
                response.team = workspace.team;
            }
            callback(response);
        }

        public void GetUserList(Action<UserListResponse> callback)
        {
            UserListResponse response = new UserListResponse();
            Workspace workspace = this.Authorize(response);
            if (workspace != null)
            {
                response.members = workspace.users;
            }
            callback(response);
        }

        public void GetChannelList(Action<ChannelListResponse> callback, bool excludeArchived)
        {
            ChannelListResponse response = new ChannelListResponse();
            Workspace workspace = this.Authorize(response);
            if (workspace != null)
            {
                response.channels = workspace.channels.Where(channel => !(excludeArchived && channel.is_archived)).ToArray();
            }
            callback(response);
        }

        /// <summary>
        /// Up to 100 messages older than latest (all when null), newest first; has_more tells that
        /// older ones remain.
        /// </summary>
        public void GetChannelHistory(Action<ChannelMessageHistory> callback, Channel channel, DateTime? latest)
        {
            ChannelMessageHistory response = new ChannelMessageHistory();
            Workspace workspace = this.Authorize(response);
            if (workspace != null)
            {
                Message[] messages = null;
                workspace.history.TryGetValue(channel.id, out messages);
                Message[] older = (messages ?? new Message[0])
                    .Where(message => latest == null || message.ts < latest.Value)
                    .OrderByDescending(message => message.ts)
                    .ToArray();
                response.messages = older.Take(historyPageSize).ToArray();
                response.has_more = older.Length > historyPageSize;
            }
            callback(response);
        }

        /// <summary>
        /// The workspace's token for the workspace's sign-in code, else not ok.
        /// </summary>
        public static void GetAccessToken(Action<AccessTokenResponse> callback, string clientId, string clientSecret, string redirectUri, string code)
        {
            Workspace workspace = Workspace.Load();
            AccessTokenResponse response = new AccessTokenResponse();
            response.ok = (code == workspace.code);
            if (response.ok)
            {
                response.access_token = workspace.token;
            }
            else
            {
                response.error = "invalid_code";
            }
            callback(response);
        }

        /// <summary>
        /// Sign-in is approved at once: the page the browser opens is the redirect URI with the
        /// workspace's code and the state added.
        /// </summary>
        public static Uri GetAuthorizeUri2(string clientId, string scopes, string redirectUri, string state, string team)
        {
            return new Uri(String.Format("{0}?code={1}&state={2}", redirectUri, Uri.EscapeDataString(Workspace.Load().code), Uri.EscapeDataString(state)));
        }

        private Workspace Authorize(Response response)
        {
            Workspace workspace = Workspace.Load();
            response.ok = (this.token == workspace.token);
            if (!response.ok)
            {
                response.error = "invalid_auth";
            }
            return response.ok ? workspace : null;
        }

        private class Workspace
        {
            public string team { get; set; }
            public string token { get; set; }
            public string code { get; set; }
            public User[] users { get; set; }
            public Channel[] channels { get; set; }
            public Dictionary<string, Message[]> history { get; set; }

            public static Workspace Load()
            {
                return JsonConvert.DeserializeObject<Workspace>(File.ReadAllText(Environment.GetEnvironmentVariable("SLACK_WORKSPACE")));
            }
        }
    }
}
