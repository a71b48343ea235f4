/*
 * Declares an internal enum with two values: Avatars (0) and Worlds (1).
 */
namespace SelreRio
{
    internal enum SdkKind
    {
        Avatars,
        Worlds
    }
}
