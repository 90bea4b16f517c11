/*
 * Declares the project modes and issue severities. The user's interface language is kept by
 * CYVERIA.Shared.LocaleStore.
 */
namespace CYVERIA.CorelPlugin
{
    public enum ProjectMode { Box, NeonFlex }
    public enum IssueSeverity { Info, Warning, Error }
}
