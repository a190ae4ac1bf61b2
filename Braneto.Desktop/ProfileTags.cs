namespace Braneto.Desktop;

// The tags the app owns by name. The operator tags a profile however they like; these are the
// ones Braneto itself puts meaning on.
internal static class ProfileTags
{
    // Marks a production workspace on the Profiles page and, for a closed terminal, asks before the
    // close. This is the whole mechanism — there is no other place production is recorded.
    public const string Production = "prod";
}
