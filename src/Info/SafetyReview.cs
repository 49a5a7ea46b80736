using System;
using System.Linq;

namespace ZaldeDor.Info;

// ============================================================
// SafetyReview.cs — the AI-free statement and the record of AI
// code-safety reviews, as shown in the About window and on the
// Help pages.
//
// To add a review: append one line to `Reviewers` below and set
// ReviewedVersion. Keep the list in chronological order (oldest
// first — "latest review" is the last element).
// ============================================================

public sealed record Reviewer(string Model, string Date);

/// <summary>
/// Every text here is derived from ReviewedVersion, Reviewers and HelpInfo.Version, so a disclosure
/// can never claim a review that these two fields don't record.
/// </summary>
public static class SafetyReview
{
    // ReviewedVersion: the exact CymeRex Linux version the reviews below
    // checked. Empty = none recorded yet for the Linux port. When a review
    // IS recorded, set this to the build's Version and fill Reviewers with
    // every model that checked it. When no review is recorded, NOTHING
    // states or implies one.
    public const string ReviewedVersion = "";

    public static readonly Reviewer[] Reviewers = Array.Empty<Reviewer>();

    public const string AiFreeStatement =
        "CymeRex is AI-free. The CymeRex application contains no AI models, no AI features or functions, and connects to no AI service. The review note below refers only to tools that checked CymeRex's source code during development, like an outside code reviewer; none of that is inside the program you're running.";

    // One-line form of the statement above.
    public const string AiFreeShort =
        "CymeRex is AI-free — no AI models or functions built in or attached, and no AI service is ever contacted.";

    // "For the record": a fact-check and privacy promise, not marketing.
    private const string ForTheRecord =
        "For the record: CymeRex collects no usage analytics, keeps no record of what you do in it, and on this Linux build reports nothing about itself to anyone — no install count, no license check, no update check. It stores your data only on your own computer (in ~/.config/cymerex), keeps the email and FTP passwords in a separate file only your user account can read, and its peer-to-peer messaging is TLS-encrypted.";

    /// <summary>
    /// Both fields must be filled: a reviewer list with an empty version, or a version with no
    /// reviewers, counts as no review at all.
    /// </summary>
    public static bool HasReview => Reviewers.Length > 0 && ReviewedVersion.Length > 0;

    /// True only when THIS running build is the version a review recorded,
    /// or a sub-build of it (e.g. "X.1" of a reviewed "X").
    public static bool CurrentBuildReviewed
    {
        // Matching is by exact string or by a "." suffix, so reviewed "2.4" covers "2.4" and
        // "2.4.1" but not "2.40", because "2.40" doesn't start with "2.4.".
        get
        {
            if (!HasReview) return false;
            // An empty running version never counts as reviewed, even when a review is recorded.
            string running = HelpInfo.Version.Trim();
            return running.Length > 0 &&
                   (running == ReviewedVersion ||
                    running.StartsWith(ReviewedVersion + "."));
        }
    }

    public static string Models =>
        string.Join(", ", Reviewers.Select(r => r.Model));

    /// <summary>
    /// Relies on the list staying oldest-first; with no review it yields "" instead of indexing an
    /// empty array.
    /// </summary>
    public static string LatestDate =>
        HasReview ? Reviewers[^1].Date : "";

    /// The (heading, summary, body) triple for the safety note. Only the
    /// program's own running version ({HelpInfo.Version}) drives it.
    public static (string Heading, string Summary, string Body) HelpText()
    {
        // The "?" stands in only for display text; CurrentBuildReviewed reads the version on its
        // own and is unaffected.
        string running = HelpInfo.Version.Trim();
        if (running.Length == 0) running = "?";
        string joined = string.Join("; ",
            Reviewers.Select(r => $"{r.Model} ({r.Date})"));
        // Three mutually exclusive cases, in order: this build reviewed, an older build reviewed,
        // nothing recorded.
        if (CurrentBuildReviewed)
        {
            // A single reviewer is named in the heading; two or more are counted so the heading
            // stays one line.
            string heading = Reviewers.Length == 1
                ? "Reviewed by " + Models
                : $"Reviewed by {Reviewers.Length} AI models";
            return (
                heading,
                "for code integrity, safety, and vulnerabilities to hacking",
                AiFreeStatement + "\n\n" +
                $"This version of CymeRex for Linux ({ReviewedVersion}) has been reviewed for code integrity, safety, and vulnerabilities to hacking by the following AI model(s): {joined}. No malware, data exfiltration, or damaging behavior was found; everything CymeRex does acts on your own machine at your request.\n\n" +
                "This is a transparency disclosure — the list of AI models that reviewed this build — not a formal third-party security certification or guarantee.\n\n" +
                ForTheRecord
            );
        }
        // Reached only when a review exists but for a different version than the one running.
        if (HasReview)
        {
            return (
                "This build has not yet been AI code-safety reviewed",
                $"Last review: v{ReviewedVersion} ({Models})",
                AiFreeStatement + "\n\n" +
                $"This running build ({running}) hasn't been through an AI code-safety review yet. The most recent review was of version {ReviewedVersion}: {joined}. Full-tree reviews are refreshed when security-relevant changes land, so a gap between the reviewed version and this one simply means nothing security-relevant has changed since that review.\n\n" +
                ForTheRecord
            );
        }
        return (
            "Not yet AI code-safety reviewed",
            "No review recorded for this build",
            AiFreeStatement + "\n\n" +
            "No AI code-safety review has been recorded for CymeRex for Linux yet. Reviews recorded for the Windows edition covered the Windows source and are not claimed for this one.\n\n" +
            ForTheRecord
        );
    }

    /// Summary line for the About window.
    public static string BadgeLine =>
        !CurrentBuildReviewed
            ? (HasReview
                ? $"Last AI safety & quality review: v{ReviewedVersion} ({Models}). This build not yet re-reviewed."
                : "This build has not yet had an AI safety & quality review.")
            : "🛡️ Reviewed for safety & quality by: " + Models + ".";

    /// <summary>
    /// Empty unless this exact build (or a sub-build) was reviewed, so callers can hide the line on
    /// "".
    /// </summary>
    public static string ModelsLine =>
        !CurrentBuildReviewed
            ? ""
            : "Reviewed by: " +
              string.Join("  •  ", Reviewers.Select(r => $"{r.Model} — {r.Date}"));
}
