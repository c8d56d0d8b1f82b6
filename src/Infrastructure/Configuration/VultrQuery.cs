/*
 * Snake_case query parameter names for paging by cursor and filtering by label.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

public static class VultrQuery
{
    public const string PerPage = "per_page";

    public const string Cursor = "cursor";

    public const string Label = "label";
}
