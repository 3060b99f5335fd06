/*
 * Empty class with no members, so its instances carry no data.
 */
namespace BwSDKHelper.Config;

public class VoidResponse
{

}
