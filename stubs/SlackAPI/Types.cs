// Stand-in for the SlackAPI client package's types: the fields TalraRex reads and saves.
using System;

namespace SlackAPI
{
    public class Channel
    {
        public string id;
        public string name;
        public bool is_archived;
    }

    public class Message
    {
        public string type;
        public string user;
        public string text;
        public DateTime ts;
    }

    public class User
    {
        public string id;
        public string name;
        public string real_name;
    }

    public class Response
    {
        public bool ok;
        public string error;
    }

    public class AuthTestResponse : Response
    {
        public string team;
    }

    public class UserListResponse : Response
    {
        public User[] members;
    }

    public class ChannelListResponse : Response
    {
        public Channel[] channels;
    }

    public class ChannelMessageHistory : Response
    {
        public Message[] messages;
        public bool has_more;
    }

    public class AccessTokenResponse : Response
    {
        public string access_token;
    }
}
