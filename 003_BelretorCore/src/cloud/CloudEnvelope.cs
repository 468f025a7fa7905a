/*
 * Three distinct integer tags for cloud envelope kinds, as named.
 */
namespace Belretor.Core.Cloud;

public static class CloudEnvelope
{
    public const int MasterKey = 1, DataKey = 2, GzipDataKey = 3;
}
