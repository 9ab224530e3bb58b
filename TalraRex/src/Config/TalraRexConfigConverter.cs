using System;

namespace TalraRex.Config
{
    using Container.Services.Config;

    public class TalraRexConfigConverter : ConfigConverterBase
    {
        public override void SpecificConvertV1_V2(IConfigProps configV2)
        {
            // Clears the shared singleton so the next Instance access builds a
            // TalraRexConfigProvider and not some other provider type left there earlier.
            Container.Services.Config.Obsolete.ConfigProvider.instance = null;
            Obsolete.TalraRexConfigProvider providerV1 = Obsolete.TalraRexConfigProvider.Instance;
            TalraRexConfigProps props = (TalraRexConfigProps)configV2;

            // A null or empty old token is skipped, leaving the new value as it was.
            if (providerV1.AccessToken_IsSet())
            {
                props.AccessToken = providerV1.AccessToken;
            }
        }
    }
}
