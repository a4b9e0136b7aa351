namespace DD2CoopLauncher;

// The host's campaign step as the lobby shows it. Stage is the short key the host publishes in its
// lobby data (through LauncherController.UpdateHostedLobby); Label and Explanation are what a guest
// reads under "Host: ", and Campaign is the name of the campaign the host offers.
public sealed record HostCampaignStatus(string Stage, string Label)
{
    public string? Campaign { get; init; }
    public string Explanation { get; init; } = "";

    // The lobby stage for a host progress report, in the order CampaignProgressView.Host reads the
    // report: the title screen first, then composing, then hosting with or without a download being
    // prepared.
    public static string FromProgress(SelectedCampaignHostStatus status)
    {
        if (status.Hosting?.Native?.State == "at_title") return "at_title";
        if (status.State is "hosting" or "exporting_campaign")
        {
            var export = status.Hosting?.Export;
            if (export?.State == "waiting_for_host") return "sharing_waiting";
            return export != null || status.State == "exporting_campaign" ? "sharing" : "ready";
        }
        return status.State switch
        {
            "preparing_play" or "reserving_lobby" or "starting_game" => "starting",
            "closing_game" => status.Hosting?.Native?.Error != null ? "error" : "closing",
            "closed" => "closing",
            _ => "preparing"
        };
    }

    // What a lobby member shows for the stage and campaign read from the host's lobby data. Outside
    // a lobby nothing is known; in a lobby a missing or unknown stage (an older host launcher, data
    // not yet arrived) is "unavailable", which the host sees too.
    public static HostCampaignStatus FromLobby(bool inLobby, string? stage, string? campaign)
    {
        if (!inLobby) return new("unknown", "");
        var name = string.IsNullOrEmpty(campaign) ? null : campaign;
        (string label, string explanation)? text = stage switch
        {
            "waiting" => ("Waiting to start", "The host hasn't started the campaign yet. Select Join campaign; your join waits automatically."),
            "preparing" => ("Preparing the campaign", "The host's game is preparing the campaign. Your join waits automatically."),
            "starting" => ("Starting the game", "The host's game is starting the campaign. Your join waits automatically."),
            "ready" => ("Hosting: ready for guests", "The host is playing. Select Join campaign to join."),
            "sharing" => ("Preparing a campaign download", "The host's game is saving a copy of the current world for joining guests."),
            "sharing_waiting" => ("Waiting for the host's game", "The download starts when the host's game can save. Your join waits automatically."),
            "at_title" => ("At the title screen", "The host is at the title screen. The session continues when the host selects Continue DD2gether."),
            "closing" => ("Ending the session", "The host is closing the campaign session."),
            "error" => ("Needs attention", "The host's last campaign step did not finish. The host can retry."),
            _ => null
        };
        return text is { } t
            ? new(stage!, t.label) { Campaign = name, Explanation = t.explanation }
            : new("unavailable", "Campaign status unavailable")
            { Campaign = name, Explanation = "The host's launcher has not published its campaign status. Check with the host before joining." };
    }
}
