/*
 * Settings holder whose only option is TroubleshootingMode, off by default; Equals and GetHashCode
 * both use just that flag, so equal configs hash alike.
 */
namespace BwSDKHelper.Config;

public class RtspServerConfig
{
    public bool TroubleshootingMode { get; set; }

    public static RtspServerConfig GetDefaultConfig()
    {
        return new RtspServerConfig();
    }

    public override bool Equals(object obj)
    {
        if (obj is not RtspServerConfig other)
        {
            return false;
        }

        return TroubleshootingMode == other.TroubleshootingMode;
    }

    public override int GetHashCode()
    {
        return unchecked(17 * 31) + TroubleshootingMode.GetHashCode();
    }
}
