using System.Collections.Generic;

namespace DD2CoopLauncher;

// Compares co-op mod versions across every member of a Steam lobby and says, in plain
// language, whether it is safe to play together.
public static class VersionCheck
{
    public static VersionReport Evaluate(LobbySnapshot snap)
    {
        var report = new VersionReport();
        // With no lobby, no members or a null snapshot, the report comes back exactly as
        // constructed.
        if (snap == null || !snap.InLobby || snap.Members.Count == 0) return report;

        var known  = new List<string>();          // distinct versions we could actually read
        var counts = new Dictionary<string, int>();
        var stale  = new List<string>();
        var unverified = false;

        foreach (var m in snap.Members)
        {
            // A null version is folded into a string so every later call gets a non-null value.
            var v = m.Version ?? "";
            if (m.IsSelf) report.LocalVersion = v;

            var line = m.Name + (m.IsSelf ? " (you)" : "") + " — " + ModVersion.Display(v);
            if (ModVersion.IsKnown(v) && !m.InSync) line += "  (files not updated yet)";
            report.Lines.Add(line);

            // Unknown versions never enter known, counts or stale, so a stale member with an
            // unknown version is not named as stale.
            if (!ModVersion.IsKnown(v))
            {
                unverified = true;
                continue;
            }

            if (!known.Contains(v)) known.Add(v);
            counts[v] = counts.TryGetValue(v, out var c) ? c + 1 : 1;
            if (!m.InSync) stale.Add(m.Name + (m.IsSelf ? " (you)" : ""));
        }

        // Majority pick for "what the session should be". Ties go to whoever is hosting.
        foreach (var v in known)
            if (report.MajorityVersion == "" || counts[v] > counts[report.MajorityVersion])
                report.MajorityVersion = v;
        // IsKnown means this version was counted in the first loop, so the lookup cannot miss.
        // Example: A,A,B,B with the host on B gives B.
        foreach (var m in snap.Members)
            if (m.IsHost && ModVersion.IsKnown(m.Version)
                        && counts[m.Version] == counts[report.MajorityVersion])
            { report.MajorityVersion = m.Version; break; }

        // Computed before the Alone exit so a solo player still gets it.
        report.NewestVersion = BuildVersion.Newest(known);

        if (snap.Members.Count < 2)
        {
            report.Verdict = VersionVerdict.Alone;
            return report;
        }

        // Two distinct known builds outrank an unknown member, so Mismatch wins over Unverified.
        if (known.Count > 1)
        {
            report.Verdict  = VersionVerdict.Mismatch;
            report.Headline = "Version mismatch — you are not all on the same build.";

            // Say which way round it is, because that decides who needs to do something.
            if (ModVersion.IsKnown(report.NewestVersion))
            {
                var behind = new List<string>();
                // Members with unknown versions are left out of the update list.
                foreach (var m in snap.Members)
                    if (ModVersion.IsKnown(m.Version) && m.Version != report.NewestVersion)
                        behind.Add(m.Name + (m.IsSelf ? " (you)" : ""));

                report.Detail = "Co-op will desync or crash. Newest is " + report.NewestVersion
                    + " — " + string.Join(", ", behind)
                    + (behind.Count == 1 ? " needs" : " need") + " to update, then rejoin.";
            }
            else
            {
                report.Detail = "Co-op will desync or crash. Everyone must run the same build ("
                    + string.Join(" / ", known) + "). Update, then rejoin.";
            }
            return report;
        }

        // Reaching here means at most one known build.
        if (unverified)
        {
            report.Verdict  = VersionVerdict.Unverified;
            report.Headline = "Can't verify everyone is on the same build.";
            report.Detail   = "A player is running a launcher too old to report its version, "
                            + "or has no co-op files installed. Check with them before playing.";
            return report;
        }

        // Here every member has the same known build, so MajorityVersion is that build.
        if (stale.Count > 0)
        {
            report.Verdict  = VersionVerdict.OutOfSync;
            report.Headline = "Game files not updated yet: " + string.Join(", ", stale) + ".";
            report.Detail   = "Everyone is on " + report.MajorityVersion + ", but those game folders still "
                            + "hold older files. The launcher updates them on Launch when "
                            + "\"Keep co-op files up to date\" is on — otherwise use Fix in the Files tab.";
            return report;
        }

        report.Verdict  = VersionVerdict.Match;
        // At least two members and none unknown means known holds exactly one entry.
        report.Headline = "All players on " + known[0] + ".";
        report.Detail   = known[0].StartsWith(ModVersion.DevPrefix, StringComparison.Ordinal)
            ? "Development builds — the co-op scripts are byte-identical on both machines."
            : "";
        return report;
    }
}

public enum VersionVerdict
{
    Alone,        // one person in the lobby — nothing to compare
    Match,        // >= 2 members, all on the same known build
    Mismatch,     // >= 2 members, at least two distinct known builds
    Unverified,   // >= 2 members, but at least one could not be identified
    OutOfSync     // all on one build, but at least one game folder is holding old files
}
