/*
 * Assigns each resource kind an integer priority, spaced in steps of ten.
 */
namespace PeldaTia.ClassLibrary.Enums
{
    public enum ResourcePriority
    {
        General = 10,
        BELDATIXProtocol = 20,
        BELDATIXGuideline = 30,
        BELDATIXScoringManual = 40
    }
}
