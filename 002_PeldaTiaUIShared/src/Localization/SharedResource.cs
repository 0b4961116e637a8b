/*
 * Empty marker class that types the shared IStringLocalizer used by components.
 */
namespace PeldaTia.UI.Shared.Localization;

public class SharedResource
{
}
