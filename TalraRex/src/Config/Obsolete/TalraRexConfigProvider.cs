/*
 * Exposes the shared legacy config provider as a TalraRexConfigProvider and gives typed access to
 * its stored AccessToken property.
 */
using System;

using Container.Services.Config.Obsolete;

namespace TalraRex.Config.Obsolete
{
    public class TalraRexConfigProvider : ConfigProvider
    {
        public static new TalraRexConfigProvider Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once an instance exists,
                // and the inner check stops two threads that both saw null from each creating one.
                if (ConfigProvider.instance == null)
                {
                    lock (syncRoot)
                    {
                        if (ConfigProvider.instance == null)
                            ConfigProvider.instance = new TalraRexConfigProvider();
                    }
                }
                // If other code left a different provider type in the shared field, this cast
                // throws.
                return (TalraRexConfigProvider)ConfigProvider.instance;
            }
        }

        #region AccessToken

        /// <summary>
        /// An empty string counts as not set, the same as null.
        /// </summary>
        public bool AccessToken_IsSet()
        {
            return !(String.IsNullOrEmpty(this.GetProp("AccessToken")));
        }

        public string AccessToken
        {
            get
            {
                // The getter throws instead of returning empty, so callers check AccessToken_IsSet
                // first, as the converter does.
                if (this.AccessToken_IsSet())
                {
                    return this.GetProp("AccessToken");
                }
                else
                    throw new InvalidOperationException("AccessToken is not set.");
            }
            set { this.SetProp("AccessToken", value.ToString()); }
        }

        #endregion // AccessToken
    }
}
