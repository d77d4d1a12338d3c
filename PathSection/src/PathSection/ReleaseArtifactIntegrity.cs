/*
 * Provides a parameterless static check whose body is empty, so calling it returns at once.
 */
namespace PathSection
{
    [System.Reflection.Obfuscation(Feature = "-rename", Exclude = false, ApplyToMembers = false)]
    internal static class ReleaseArtifactIntegrity
    {
        internal static void RequireValidArtifact()
        {
        }
    }
}
