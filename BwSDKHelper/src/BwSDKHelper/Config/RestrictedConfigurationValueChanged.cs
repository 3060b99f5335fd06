/*
 * Data contract holding a single Key string, settable only through the constructor or by
 * deserialization.
 */
using System.Runtime.Serialization;

namespace BwSDKHelper.Config;

[DataContract]
public class RestrictedConfigurationValueChanged
{
    public RestrictedConfigurationValueChanged(string key)
    {
        Key = key;
    }

    private RestrictedConfigurationValueChanged() { }

    [DataMember]
    public string Key { get; private set; }
}
