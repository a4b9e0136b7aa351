/*
 * Describes a stored backup and its local-time display label.
 */
namespace Rensania;

public sealed record CampaignBackup(
    string Id,
    string CreatedUtc,
    string DirectoryPath)
{
    public string Label
    {
        get
        {
            // Parse throws if the CreatedUtc text is unreadable.
            var local = DateTime.Parse(CreatedUtc).ToLocalTime();
            return local.ToString("g");
        }
    }
}
