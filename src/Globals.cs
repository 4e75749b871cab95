/*
 * Declares enums for item and database kinds, and a workset pairing a source publication target
 * with destination ids.
 */
namespace Tridion.ContentManager.PublishingConfigurationHelper
{
    public enum ItemType
    {
         PublicationTarget = 65537,
         TargetType = 65538
    }
    public enum DatabaseType
    {
        MsSql = 1,
        Oracle = 2
    }

    internal struct PublishTargetWorkset
    {
        internal int FromPublicationTarget;
        internal int ToPublicationTarget;
        internal int ToTargetType;
    }
}
