/*
 * Immutable record describing one culture, with right-to-left off by default.
 */
namespace PeldaTia.UI.Shared.Models;

public record SupportedCulture(string Code, string NativeName, string EnglishName, bool IsRtl = false);
