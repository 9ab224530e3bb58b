/*
 * Holds the access token as a serializable settings property that raises a change notification
 * only when the value actually changes.
 */
using System;

namespace TalraRex.Config
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    using Container.Services.Config;

    /// <summary>
    /// An empty namespace keeps the serialized elements free of a contract namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TalraRexConfigProps : ConfigProps
    {
        #region Fields

        /// <summary>
        /// Hides the raw field from debugger windows, so the token shows only through the property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string accessToken;

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Bearer Token (access token)
        /// </summary>
        [DataMember]
        public string AccessToken
        {
            get { return accessToken; }
            set
            {
                // Ordinal comparison is case-sensitive; assigning the same value again, including
                // null over null, raises no PropertyChanged.
                if (!string.Equals(this.accessToken, value, StringComparison.Ordinal))
                {
                    this.accessToken = value;
                    this.OnPropertyChanged("AccessToken");
                }
            }
        }

        #endregion // Properties
    }
}
